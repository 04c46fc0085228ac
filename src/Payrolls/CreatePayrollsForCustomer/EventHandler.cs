/*
 * Consumes a bus message for one publisher and customer and turns that customer's positive
 * per-currency balances into payrolls. It loads the publisher settings, takes two locks and reads
 * fraud reports. For each currency it then resolves a generation strategy, a default gateway
 * config and the commission, and it generates payrolls only when the real balance covers the
 * amount plus the commission. New payrolls are stored and each payroll total is deducted from the
 * balance. After that, they are either bulk-marked HasRed or, if under the withdrawal ceiling,
 * published as PayrollCreatedEvent. A LockNotAcquiredException makes the handler re-send the
 * request as EventDelayed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts;
using PublisherBackend.PayrollManagement.Currency;
using PublisherBackend.PayrollManagement.Payrolls.GenerationStrategy;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.Locking;
using Core.Locking.Abstractions;
using Core.RabbitMqTransport;

namespace PublisherBackend.PayrollManagement.Payrolls.CreatePayrollsForCustomer;

/// <summary>
/// Создает выплату по контексту.
/// </summary>
public sealed class EventHandler : IBusConsumer<EventIn>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IConfigHubClient _configHub;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly IPayrollsManager _payrollsManager;
    private readonly IBusPublisher<PayrollCreatedEvent> _busPayrollCreated;
    /// <summary>
    /// The handler re-sends the publisher and customer ids through this publisher whenever
    /// CreatePayroll throws LockNotAcquiredException.
    /// </summary>
    private readonly IBusPublisher<EventDelayed> _busDelayedEvent;
    private readonly ILockManager _lockManager;
    private readonly IGenerationStrategyManager _strategyManager;
    private readonly ILogger<EventHandler> _logger;
    private readonly IMediator _mediator;

    public EventHandler(
        PublisherBackendDbContext dbContext,
        IConfigHubClient configHub,
        ICustomerBalanceCalculator customerBalanceCalculator,
        IPayrollsManager payrollsManager,
        IBusPublisher<PayrollCreatedEvent> busPayrollCreated,
        IBusPublisher<EventDelayed> busDelayedEvent,
        ILockManager lockManager,
        IGenerationStrategyManager strategyManager,
        ILogger<EventHandler> logger,
        IMediator mediator)
    {
        _dbContext = dbContext;
        _configHub = configHub;
        _customerBalanceCalculator = customerBalanceCalculator;
        _payrollsManager = payrollsManager;
        _busPayrollCreated = busPayrollCreated;
        _busDelayedEvent = busDelayedEvent;
        _lockManager = lockManager;
        _strategyManager = strategyManager;
        _logger = logger;
        _mediator = mediator;
    }

    /// <inheritdoc />
    public async Task<BusConsumingResult> Consume(EventIn notification)
    {
        var publisherId = notification.PublisherId;
        // Settings are fetched outside the try, so an exception from this call is not handled by
        // the lock catch below.
        var settings = await _configHub.GetPublisherSettings(publisherId);

        try
        {
            return await CreatePayroll(
                notification.PublisherId,
                notification.CustomerId,
                settings);
        }
        catch (LockNotAcquiredException e)
        {
            // Only the ids are forwarded, because CreatePayroll reloads everything else when the
            // request is handled again.
            await _busDelayedEvent.Publish(
                new EventDelayed(notification.PublisherId, notification.CustomerId));
            _logger.LogInformation("Notification sent to delayer. {Error}", e);
        }

        // The message is acknowledged even when it was delayed, because the delayed copy now
        // carries the request.
        return BusConsumingResult.Ack;
    }

    private async Task<BusConsumingResult> CreatePayroll(
        Guid publisherId,
        string customerId,
        PublisherSettingsDto settings)
    {
        // Both using declarations hold their locks until the method returns, so every read, insert
        // and balance decrement below happens under them. The payroll lock key uses only
        // customerId, not publisherId.
        using var @lock = await _customerBalanceCalculator.TryLockCustomerBalance(customerId, publisherId);
        using var @lockPayrollByCustomer = await _lockManager.TryAcquire($"payrolls.management.customer.{customerId}");

        // The fraud reports feed three decisions: the Strategy3 rejection, the isModerated flag,
        // and the Strategy4 HasRed marking after saving.
        var fraudReports = await _mediator.Send(
            new PublisherBackend.FraudReportManagement.Contracts.GetCustomerFraudReports.Query(publisherId, customerId),
            CancellationToken.None);

        // These lists collect currencies that had to be skipped, so each one is logged once after
        // the work is done.
        var unknownCurrencies = new List<string>();
        var unknownStrategies = new List<string>();
        var unknownGateways = new List<string>();

        // Стратегия 3 - в этом режиме вебхуки банка не обрабатываются и не меняют статус выплаты
        // если клиент подозрительный то он не должен иметь возможности создавать запросы на вывод и по идее они не должны вообще создаваться
        if (settings.WorkMode.Equals(WorkMode.Strategy3) && fraudReports.HasRed)
            return BusConsumingResult.Reject;

        // Only currencies with a strictly positive balance take part; zero and negative entries
        // are dropped before the loop.
        var balances = (await _customerBalanceCalculator.GetCustomerBalance(customerId, publisherId, false))
            .Where(x => x.Value > 0)
            .ToList();
        // If no currency has anything to pay out, the message is rejected rather than
        // acknowledged.
        if (!balances.Any())
            return BusConsumingResult.Reject;

        // If moderation is off, this is true. If it is on, it is true only with a green report and
        // a positive ceiling. Example: IsModerated true, HasGreen true and a ceiling of 500 give
        // true; HasGreen false gives false, so no payroll is marked checked or published.
        var isModerated =
            !settings.IsModerated || (fraudReports.HasGreen && settings.MaximumPayrollWithdrawalAmount > 0);
        var notEnqueuedPayrolls = new List<DbPayroll>();

        var realCustomerBalances = await _mediator.Send(
            new PublisherBackend.CustomerManagement.Contracts.Balance.GetReal.Query(customerId, publisherId, false));
        foreach (var balance in balances)
        {
            // A currency without a strategy is recorded once and skipped; the other currencies are
            // still processed.
            var strategy = await _strategyManager.GetStrategyAsync(
                publisherId,
                balance.Key);

            if (strategy is null)
            {
                if (!unknownStrategies.Contains(balance.Key))
                {
                    unknownStrategies.Add(balance.Key);
                }

                continue;
            }

            var check = await _mediator.Send(
                new PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback.Query(
                    publisherId,
                    customerId,
                    balance.Key));
            // This return ends the whole message, so payrolls already generated for earlier
            // currencies are dropped, because nothing has been added or saved yet.
            if (!check.IsSatisfied())
                return BusConsumingResult.Reject;

            ExecutorConfigBase executorConfig;

            try
            {
                // Any exception from the gateway lookup counts as a missing gateway: the currency
                // is recorded and skipped.
                executorConfig = await _mediator.Send(
                    new PublisherBackend.PayrollManagement.GetDefaultGatewayConfigurationSettings.Query(
                        publisherId,
                        balance.Key));
            }
            catch (Exception)
            {
                if (!unknownGateways.Contains(balance.Key))
                {
                    unknownGateways.Add(balance.Key);
                }

                continue;
            }

            var minimumAmount = executorConfig.Settings.Limits.MinimumAmount;

            // A balance below the gateway minimum is skipped without being logged.
            if (balance.Value < minimumAmount)
            {
                continue;
            }

            // A currency missing from the real balances yields the default value. If that default
            // is zero, the covering check below fails for any positive amount.
            var customerBalance = realCustomerBalances.GetValueOrDefault(balance.Key);

            var commissionDict = await _mediator.Send(
                new PublisherBackend.PayrollExecutor.Contracts.GetCommission.Query(publisherId, new[] { executorConfig.Gateway }));
            var commission = commissionDict.GetValueOrDefault(executorConfig.Gateway);

            // With no commission entry for the gateway, both commission values fall back to 0.
            var commissionValue = commission?.RetrieveCommissionFromValue(balance.Value) ?? 0;

            var minimalPayrollCommission = commission?.RetrieveCommissionFromValue(
                executorConfig.Settings.Limits.MinimumAmount) ?? 0;

            // Both the gateway minimum and the full balance, each plus its commission, must fit in
            // the real balance. Example: real 100, balance 90 and commission 5 give 5, so the
            // currency passes. Balance 98 and commission 5 give -3, so it is skipped.
            if (customerBalance - minimumAmount - minimalPayrollCommission < 0 ||
                customerBalance - balance.Value - commissionValue < 0)
                continue;

            // The strategy may return null or several payrolls for one currency. Each one is
            // collected, and moderated ones within the ceiling are marked checked.
            var payrolls = await strategy.GeneratePayroll(
                customerId,
                publisherId,
                executorConfig.Gateway,
                balance);

            if (payrolls != null)
            {
                foreach (var payroll in payrolls)
                {
                    // Only payouts whose total (amount plus commission) is within the ceiling are
                    // marked as checked here; larger ones keep their default check status.
                    if (isModerated && payroll.GetTotalAmount <= settings.MaximumPayrollWithdrawalAmount)
                    {
                        payroll.CheckedAt = DateTime.UtcNow;
                        payroll.CheckStatus = PayrollCheckStatus.Manual;
                    }

                    notEnqueuedPayrolls.Add(payroll);
                }
            }
        }

        // Payrolls are staged first. Each total is then deducted from the customer balance before
        // the single SaveChangesAsync persists the batch.
        await _dbContext.Payrolls.AddRangeAsync(notEnqueuedPayrolls);

        foreach (var payroll in notEnqueuedPayrolls)
        {
            await _customerBalanceCalculator.IncrementCustomerBalance(
                customerId,
                payroll.Currency,
                -payroll.GetTotalAmount,
                publisherId);
        }

        await _dbContext.SaveChangesAsync();

        // One balance-updated command is sent per payroll, so two payrolls in the same currency
        // send two commands for that currency.
        foreach (var payroll in notEnqueuedPayrolls)
        {
            await _mediator.Send(new PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent.Command(
                payroll.PublisherId,
                payroll.CustomerId,
                payroll.Currency));
        }

        // In Strategy4, a red fraud report still lets payrolls be created and the balance
        // deducted. They are then bulk-set to HasRed and none are published.
        if (settings.WorkMode.Equals(WorkMode.Strategy4) && fraudReports.HasRed)
        {
            await _payrollsManager.BulkUpdate(
                notEnqueuedPayrolls.Select(x => x.Id),
                null,
                new PayrollUpdateRequest
                {
                    CheckStatus = PayrollCheckStatus.HasRed,
                },
                publisherId);

            await _dbContext.SaveChangesAsync();
        }
        else if (isModerated)
        {
            // The same total-amount ceiling as the check-status filter above, so every payout
            // marked as checked is published.
            var events = notEnqueuedPayrolls
                .Where(x => x.GetTotalAmount <= settings.MaximumPayrollWithdrawalAmount)
                .Select(x => new PayrollCreatedEvent(
                    x.Id,
                    x.CustomerId,
                    x.Currency,
                    x.Destination,
                    x.Gateway,
                    x.PublisherId,
                    x.DestinationProperties))
                .ToArray();
            // Publish is called only when at least one payroll falls within the ceiling.
            if (events.Length != 0)
                await _busPayrollCreated.Publish(events);
        }

        // Skipped currencies are logged only after the save and publish steps, once per currency
        // for this message.
        foreach (var unknownStrategy in unknownStrategies)
            _logger.LogError("No strategy specified for currency `{currency}`.", unknownStrategy);

        foreach (var unknownGateway in unknownGateways)
            _logger.LogError("No payroll gateway specified for currency `{currency}`.", unknownGateway);

        foreach (var unknownGateway in unknownCurrencies)
            _logger.LogError(
                "No default payroll gateway specified for currency `{currency}`.",
                unknownGateway);

        // The message is acknowledged even if every currency was skipped and no payroll was
        // created.
        return BusConsumingResult.Ack;
    }
}
