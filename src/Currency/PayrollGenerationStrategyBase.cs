/*
 * Runs a subclass's payroll generation and then checks the result with every injected gateway
 * amount validator. GeneratePayroll returns null when GeneratePayrollInner returns null or when
 * any payroll fails any validator, so callers get either the whole collection or nothing. An empty
 * collection passes through unchanged, because the validators have nothing to check.
 */
using FluentValidation;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Currency
{
    public abstract class PayrollGenerationStrategyBase : IPayrollGenerationStrategy
    {
        public string Currency { get; }

        /// <summary>
        /// Shared with subclasses, which query it in GeneratePayrollInner.
        /// </summary>
        protected readonly PublisherBackendDbContext DbContext;
        private readonly IEnumerable<IPayrollAmountForGatewayValidator> _gatewayAmountValidators;

        public PayrollGenerationStrategyBase(string currency,
            PublisherBackendDbContext dbContext, IEnumerable<IPayrollAmountForGatewayValidator> gatewayAmountValidators)
        {
            Currency = currency;
            DbContext = dbContext;
            _gatewayAmountValidators = gatewayAmountValidators;
        }

        public async Task<IReadOnlyCollection<DbPayroll>?> GeneratePayroll(string customerId,
            Guid publisherId, PayrollGateway gateway, KeyValuePair<string, long> balance)
        {
            var payrolls = await GeneratePayrollInner(customerId, publisherId, gateway, balance);
            if (payrolls is null)
            {
                return default!;
            }

            // Validators form the outer loop and payrolls the inner one; the first failure stops
            // all further checks.
            foreach (var gatewayAmountValidator in _gatewayAmountValidators)
            {
                foreach (var payroll in payrolls)
                {
                    var isAmountCorrect = await gatewayAmountValidator.ValidateAsync(payroll);
                    if (!isAmountCorrect.IsValid)
                    {
                        return default!;
                    }
                }
            }
            return payrolls;
        }

        protected abstract Task<IReadOnlyCollection<DbPayroll>?> GeneratePayrollInner(string customerId, Guid publisherId, 
            PayrollGateway gateway, KeyValuePair<string, long> balance);
    }
}
