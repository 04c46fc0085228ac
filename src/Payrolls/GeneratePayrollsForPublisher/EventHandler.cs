/*
 * Consumes an EventIn bus message for a publisher and publishes one
 * CreatePayrollsForCustomer.EventOut per customer balance large enough to pay out. Balances are
 * read from the database and grouped by currency. Each currency's minimum payout comes from the
 * default gateway configuration, fetched through MediatR. Errors are logged instead of thrown, so
 * the message is always reported as consumed successfully.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.PayrollManagement.Payrolls.CreatePayrollsForCustomer;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using Core.RabbitMqTransport;

namespace PublisherBackend.PayrollManagement.Payrolls.GeneratePayrollsForPublisher;

public sealed class EventHandler : IBusConsumer<EventIn>
{
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ILogger<EventHandler> _logger;

    public EventHandler(
        IMediator mediator,
        IConfigHubClient configHub,
        PublisherBackendDbContext dbContext,
        ILogger<EventHandler> logger)
    {
        _mediator = mediator;
        _configHub = configHub;
        _dbContext = dbContext;
        _logger = logger;
    }

    public async Task<BusConsumingResult> Consume(EventIn notification)
    {
        try
        {
            var publisherId = notification.PublisherId;
            // The settings are used here only for the work mode in the log line. A failure here
            // falls to the outer catch and skips the whole run.
            var settings = await _configHub.GetPublisherSettings(publisherId);

            _logger.LogInformation("Started {mode} payroll generator", settings.WorkMode);

            // Distinct drops only identical rows. A customer with two different balance values in
            // the same currency keeps both rows and can be published twice.
            var customers = await _dbContext.CustomerBalances
                .AsNoTracking()
                .Where(c => c.PublisherId == notification.PublisherId)
                .Select(x => new
                {
                    x.CustomerId,
                    x.Value,
                    x.Currency
                })
                .Distinct()
                .ToListAsync();
            
            foreach (var customerByCurrency in customers.GroupBy(x => x.Currency))
            {
                try
                {
                    var gatewayConfigHub =
                        await _mediator.Send(
                            new GetDefaultGatewayConfigurationSettings.Query(publisherId,
                                customerByCurrency.Key));
                    
                    // Without a configured limit the minimum is 0, so only zero or negative
                    // balances are skipped.
                    var minimumPayoutValue = gatewayConfigHub?.Settings?.Limits?.MinimumAmount ?? 0;
                    
                    foreach (var customerBalance in customerByCurrency)
                    {
                        // Example: with a minimum of 10, balances of 5 and 0 are skipped and a
                        // balance of 12 is published.
                        if (customerBalance.Value < minimumPayoutValue || customerBalance.Value == 0)
                            continue;

                        await _mediator.Publish(new CreatePayrollsForCustomer.EventOut(notification.PublisherId, customerBalance.CustomerId));
                    }

                    _logger.LogInformation(
                        "Finished generating payrolls for customers. Processed {count} balances.",
                        customers.Count);
                }
                catch
                {
                    // Any exception in this currency's block ends up here, not just a missing
                    // gateway. The remaining customers of that currency are skipped, and the loop
                    // continues with the next currency.
                    _logger.LogWarning($"There is no gateway for currency '{customerByCurrency.Key}' for publisher '{publisherId}'.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Payroll generation failed!");
        }

        // Returned even after an error, so a failed run still reports success to the bus.
        return BusConsumingResult.Success;
    }
}
