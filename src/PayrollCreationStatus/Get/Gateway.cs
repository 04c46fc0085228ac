using Newtonsoft.Json.Linq;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.Get;

/// <summary>
/// One gateway of a currency with the rules a payout through it must meet.
/// </summary>
public sealed record Gateway(PayrollGateway Type, string Currency, bool IsDefault, GatewayRules Rules, JObject? Settings);

/// <summary>
/// The gateway's limits and commission, the customer's balance and what the customer was paid through the
/// gateway this month and this year.
/// </summary>
public sealed record GatewayRules(
    GatewayLimits Limits,
    CommissionSettings Commission,
    long Balance,
    long MonthlyAmount,
    long AnnualAmount,
    JObject? AdditionalRequirements);
