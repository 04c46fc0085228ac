/*
 * Holds the masked card number and its encrypted form, separated by a colon.
 */
namespace PublisherBackend.PayrollManagement.QiwiTerminal.GetBankCardDestination;

public record QiwiTerminalBankCardDestination(string Destination);
