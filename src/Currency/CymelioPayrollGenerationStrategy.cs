/*
 * Creates the same single payroll as the default strategy but sends it to the customer's Russian
 * Standard card number. When the customer has no such card, or its number is empty, it returns
 * null, so the base class skips validation and returns null too.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Currency
{
    public class CymelioPayrollGenerationStrategy : DefaultPayrollGenerationStrategy
    {
        public CymelioPayrollGenerationStrategy(
            IMediator mediator, 
            string currency,
            PublisherBackendDbContext dbContext, 
            IEnumerable<IPayrollAmountForGatewayValidator> gatewayAmountValidators)
            : base(mediator, currency, dbContext, gatewayAmountValidators)
        {
        }

        protected override async Task<IReadOnlyCollection<DbPayroll>?> GeneratePayrollInner(
            string customerId, Guid publisherId, PayrollGateway gateway, KeyValuePair<string, long> balance)
        {
            // Looks up the card of this publisher's customer; SingleOrDefaultAsync throws if the
            // customer has more than one such card there.
            var customerCard = await DbContext.CustomerCards
                .Where(x => x.PublisherId == publisherId)
                .Where(x => x.CustomerId == customerId && x.Type == CustomerCardType.RussianStandard)
                .Select(x => x.Number)
                .SingleOrDefaultAsync();

            if (string.IsNullOrEmpty(customerCard))
            {
                return default;
            }

            // The default implementation returns a one-element array, which the loop below changes
            // in place.
            var payrolls = await base.GeneratePayrollInner(customerId, publisherId, gateway, balance);

            foreach (var payroll in payrolls)
            {
                // The card number replaces the registration destination or the customer id that
                // the default strategy set.
                payroll.Destination = customerCard;
            }
            return payrolls;
        }
    }
}
