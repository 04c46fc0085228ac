/*
 * Creates a single payroll for the customer's whole balance value. The destination is the payroll
 * destination from the customer's non-deleted registration, or the customer id when that is null
 * or empty, and the commission comes from a mediator query for the chosen gateway.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.PayrollExecutor.Contracts.GetCommission;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Currency
{
    public class DefaultPayrollGenerationStrategy : PayrollGenerationStrategyBase
    {
        private readonly IMediator _mediator;

        public DefaultPayrollGenerationStrategy(
            IMediator mediator,
            string currency,
            PublisherBackendDbContext dbContext,
            IEnumerable<IPayrollAmountForGatewayValidator> gatewayAmountValidators)
            : base(currency, dbContext, gatewayAmountValidators)
        {
            _mediator = mediator;
        }

        protected override async Task<IReadOnlyCollection<DbPayroll>?> GeneratePayrollInner(
            string customerId, Guid publisherId, PayrollGateway gateway, KeyValuePair<string, long> balance)
        {
            // SingleOrDefaultAsync throws if more than one non-deleted registration matches.
            var customDestination = await DbContext.CustomerRegistrations
                .NotDeleted()
                .Where(x => x.PublisherId == publisherId)
                .Where(x => x.CustomerId == customerId)
                .Select(x => x.PayrollDestination)
                .SingleOrDefaultAsync();

            // The query returns commissions keyed by gateway; a missing or null entry gives 0,
            // otherwise RetrieveCommissionFromValue is applied to the balance value.
            var commission = (await _mediator.Send(new Query(publisherId, new[] { gateway })))
                .GetValueOrDefault(gateway)
                ?.RetrieveCommissionFromValue(balance.Value) ?? 0;

            if (string.IsNullOrEmpty(customDestination))
            {
                customDestination = customerId;
            }

            return new[]
            {
                new DbPayroll
                {
                    Id = Guid.NewGuid(),
                    PublisherId = publisherId,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    Currency = Currency,
                    CustomerId = customerId,
                    Amount = balance.Value,
                    Commission = commission,
                    Destination = customDestination,
                    Gateway = gateway
                }
            };
        }
    }
}
