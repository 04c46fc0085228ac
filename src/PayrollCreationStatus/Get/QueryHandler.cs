/*
 * Builds the state a client needs before creating a payroll: global rules for the customer and,
 * per configured gateway, its limits, commission, balance and usage so far. Global rules combine
 * fraud reports, phone and email verification checks, the additional email check and minimum
 * cashback amounts, each fetched through the mediator. Gateways come from the publisher's
 * payrollGateways config, grouped by currency. Their settings are fetched in one call for all of
 * them. Then each gateway gets monthly and annual paid amounts (only when a matching limit
 * exists), plus extra gateway-specific JSON from the two private helpers.
 */
using Core.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.Extensions;
using PublisherBackend.Extensions.JsonReader;
using PublisherBackend.PayrollExecutor.Contracts;
using PublisherBackend.PayrollExecutor.Contracts.SolarStaff;
using PublisherBackend.PayrollExecutor.Contracts.YooMoney;
using PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus;
using PublisherBackend.PayrollManagement.Options;
using PublisherBackend.PayrollManagement.Payrolls;
using GetCommunicationsVerificationsStatus = PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCommunicationsVerificationsStatus;
using GetCustomerFraudReports = PublisherBackend.FraudReportManagement.Contracts.GetCustomerFraudReports;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.Get;

public class QueryHandler : IRequestHandler<Query, ResultElement>
{
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;

    public QueryHandler(IConfigHubClient configHub, IMediator mediator, ICustomerBalanceCalculator customerBalanceCalculator)
    {
        _configHub = configHub;
        _mediator = mediator;
        _customerBalanceCalculator = customerBalanceCalculator;
    }

    public async Task<ResultElement> Handle(Query request, CancellationToken cancellationToken)
    {
        var customerFraudReports =
            await _mediator.Send(new GetCustomerFraudReports.Query(request.PublisherId, request.CustomerId), cancellationToken);
        var communicationsStatus =
            await _mediator.Send(new GetCommunicationsVerificationsStatus.Query(request.PublisherId,
                request.CustomerId));
        var accumulatedCustomerValues =
            await _mediator.Send(
                new PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback.Query(
                    request.PublisherId, request.CustomerId), cancellationToken);

        var additionalEmailValidation =
            await _mediator.Send(new Contracts.PayrollCreationStatus.CheckIfCommunicationIsVerifiedForAction.Query(request.PublisherId,
                request.CustomerId));

        // Payroll creation is globally allowed only when the customer has no red fraud report.
        var globalRulesResponse = new GlobalRules(!customerFraudReports.HasRed)
        {
            CustomerPhoneRequired = communicationsStatus.Phone.IsVerificationRequired
                ? new Rule(communicationsStatus.Phone.IsSatisfied!.Value)
                : null,
            CustomerValidatedEmailRequired = communicationsStatus.Email.IsVerificationRequired
                ? new Rule(communicationsStatus.Email.IsSatisfied!.Value)
                : null,
            AdditionalEmailValidation = additionalEmailValidation.IsVerificationRequired
                ? new Rule(additionalEmailValidation.IsSatisfied!.Value)
                : null,
            MinimumCashbackAmount = accumulatedCustomerValues.MinimumCashbackAmount,
            MinimumFirstCashbackAmount = accumulatedCustomerValues.MinimumFirstCashbackAmount,
            MinimumSubsequentCashbackAmount = accumulatedCustomerValues.MinimumSubsequentCashbackAmount,
            MinimumCampaignsReceiptsAmount = accumulatedCustomerValues.MinimumCampaignsReceiptsAmount
        };

        // A missing config value is treated as an empty list, so the early return below covers
        // both cases.
        var availablePayrollGatewaysByCurrency =
            await _configHub.GetValue<List<PayrollGateways>>(
                "publisherSettings.payrollGateways", request.PublisherId) ?? new List<PayrollGateways>();

        // With no configured gateways, the global rules are still returned, with an empty gateway
        // list, and no balance or settings lookups are made.
        if (availablePayrollGatewaysByCurrency.Empty())
            return new ResultElement(globalRulesResponse, Enumerable.Empty<Gateway>().ToList());

        // All gateways across all currencies are flattened into one request so their settings
        // arrive in a single mediator call.
        var gatewaysSettings = await _mediator.Send(
            new PayrollExecutor.Contracts.GetPublisherGatewaysSettings.Query(request.PublisherId,
                availablePayrollGatewaysByCurrency.SelectMany(x => x.Available).ToArray()),
            cancellationToken);

        var responseGateways = new List<Gateway>();
        // Captured once so the monthly and annual windows share the same end point.
        var currentDate = DateTime.UtcNow;
        var firstDayOfMonth = currentDate.FirstDayOfMonth();
        // The year window starts at midnight UTC on 1 January of the current UTC year, matching
        // the UTC-based currentDate.
        var firstDayOfYar = new DateTime(currentDate.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Balances are keyed by currency and looked up per currency group below.
        var customerBalances = await _customerBalanceCalculator.GetCustomerBalance(
            request.CustomerId, request.PublisherId, gatewayGroup: true);

        foreach (var currencyGateway in availablePayrollGatewaysByCurrency)
        {
            // If the customer has no balance in this currency, balance keeps its default value
            // instead of failing.
            customerBalances.TryGetValue(currencyGateway.Currency, out var balance);

            foreach (var gateway in currencyGateway.Available)
            {
                // Each configured gateway needs an entry in gatewaysSettings, because First looks
                // it up by key.
                var gatewaySettings = gatewaysSettings.First(x => x.Key == gateway).Value;
                var limits = gatewaySettings.Limits;
                var commission = gatewaySettings.Commission;

                // These stay 0 when the gateway has no corresponding limit, which skips the period
                // query entirely.
                var customerGatewayMonthlyAmount = 0L;
                var customerGatewayAnnualAmount = 0L;

                if (limits.MaximumMonthlyAmount.HasValue)
                {
                    customerGatewayMonthlyAmount =
                        await _mediator.Send(
                            new Payrolls.GetCustomerAmountForPeriod.Query(request.PublisherId, request.CustomerId,
                                firstDayOfMonth, currentDate, gateway), cancellationToken);
                }

                if (limits.MaximumAnnualAmount.HasValue)
                {
                    customerGatewayAnnualAmount =
                        await _mediator.Send(
                            new Payrolls.GetCustomerAmountForPeriod.Query(request.PublisherId, request.CustomerId, firstDayOfYar,
                                currentDate, gateway), cancellationToken);
                }

                // A gateway is marked default when it equals the currency group's Default, so each
                // currency can have its own default gateway.
                responseGateways.Add(new Gateway(
                    gateway,
                    currencyGateway.Currency,
                    currencyGateway.Default == gateway,
                    new GatewayRules(limits, commission, balance, customerGatewayMonthlyAmount,
                        customerGatewayAnnualAmount, await SetAdditionalRequirements(gateway, request.CustomerId, request.PublisherId)),
                    await GetGatewaySettings(request.PublisherId, gateway, cancellationToken)));
            }
        }

        return new ResultElement(globalRulesResponse, responseGateways);
    }

    /// <summary>
    /// Returns extra settings only for YooMoney: the publisher's account id, wrapped in an object,
    /// serialized and re-read through LowerCasePropertyNameJsonReader into a JObject. Every other
    /// gateway gets null.
    /// </summary>
    private async Task<JObject?> GetGatewaySettings(Guid publisherId, Model.Enums.PayrollGateway gateway, CancellationToken ct)
    {
        if (gateway == Model.Enums.PayrollGateway.YooMoney)
        {
            var accountId = await _mediator.Send(new PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetAccountId.Query(publisherId, gateway), ct);
            return JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(JsonConvert.SerializeObject(new { AccountId = accountId }))));
        }
        return null;
    }

    /// <summary>
    /// Only SolarStaff has additional requirements. Its rules from the mediator are converted to a
    /// JObject the same way as the YooMoney settings. Other gateways return null.
    /// </summary>
    private async Task<JObject?> SetAdditionalRequirements(Model.Enums.PayrollGateway gateway, string customerId, Guid publisherId)
    {
        if (gateway == Model.Enums.PayrollGateway.SolarStaff)
        {
            var rules = await _mediator.Send(new PublisherBackend.PayrollManagement.PayrollCreationStatus.GetAdditionalRequirements.SolarStaff.Query(publisherId, customerId));
            return JObject.Load(new LowerCasePropertyNameJsonReader(new StringReader(JsonConvert.SerializeObject(rules))));
        }

        return null;
    }
}
