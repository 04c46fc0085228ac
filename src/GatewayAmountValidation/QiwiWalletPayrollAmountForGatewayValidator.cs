/*
 * Limits a single QiwiWallet payroll's total amount to 1500000, with no database lookup and no
 * history per destination.
 */
using Core.Extensions;
using FluentValidation;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.GatewayAmountValidation
{
    /// <summary>
    /// Максимальная сумма на одну транзакцию для QW
    /// </summary>
    public class QiwiWalletPayrollAmountForGatewayValidator : AbstractValidator<DbPayroll>, IPayrollAmountForGatewayValidator
    {
        const long MaxPerTransactionAmount = 1500000; //Лимит на одну транзакцию

        public QiwiWalletPayrollAmountForGatewayValidator()
        {
            // The rule applies only to QiwiWallet payrolls; other gateways pass. A total of
            // 1500000 passes, and 1500001 fails.
            When(x => x.Gateway == PayrollGateway.QiwiWallet, () => RuleFor(x => x.GetTotalAmount).LessThanOrEqualTo(MaxPerTransactionAmount)
                .WithMessage("maxAmountForThisDestinationReached"));
        }

        /// <summary>
        /// Ignores destination and applies the same per-transaction limit.
        /// </summary>
        public Task<bool> IsAvailableToUse(string destination, long amountTotal, CancellationToken ct)
        {
            return Task.FromResult(amountTotal <= MaxPerTransactionAmount);
        }
    }
}
