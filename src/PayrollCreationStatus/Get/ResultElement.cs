/*
 * Pairs the global creation rules with the per-gateway rule list.
 */
namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.Get;

public sealed record ResultElement(GlobalRules GlobalRules, List<Gateway> Gateways);
