/*
 * One bank entry: an identifier paired with its display name.
 */
namespace PublisherBackend.PayrollManagement.GetFastPaymentSystemBanks;

public record ResultElement(
    string BankId,
    string Name);
