/*
 * Carries the card token string read back from Redis to the caller.
 */
namespace PublisherBackend.PayrollManagement.ECommPay.GetActiveCardToken;

public record Result(string Token);
