/*
 * Enforces a monthly limit per phone destination for payrolls on the QiwiPhoneNumber gateway. The
 * FluentValidation rule and IsAvailableToUse both call GetCurrentSumAsync, which sums Amount plus
 * Commission of confirmed, non-deleted payrolls to that destination created this month. A check
 * passes when that sum plus the new total is at most the limit.
 */
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Extensions;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.GatewayAmountValidation
{
    /// <summary>
    /// Максимальная сумма всех зачислений для номера телефона в месяц для QW
    /// </summary>
    public class QiwiPhonePayrollAmountForGatewayValidator : AbstractValidator<DbPayroll>, IPayrollAmountForGatewayValidator
    {
        const long MaxCustomerDestinationAmount = 100000; //Лимит в месяц на один Qiwi кошелек

        private readonly PublisherBackendDbContext _dbContext;

        public QiwiPhonePayrollAmountForGatewayValidator(PublisherBackendDbContext dbContext)
        {
            _dbContext = dbContext;

            // Captured by both lambdas: MustAsync sets it before WithState reads it, so a failure
            // reports the allowance left from the latest check.
            var availableAmount = 0L;

            When(o => o.Gateway == PayrollGateway.QiwiPhoneNumber, () =>
            {
                RuleFor(o => o)
                    .MustAsync(async (request, ct) =>
                    {
                        var sum = await GetCurrentSumAsync(request.Destination, ct);

                        //getting available sum
                        availableAmount = Math.Max(0, MaxCustomerDestinationAmount - sum);

                        // Example: sum 70000 and total 40000 give 110000, so the check fails and
                        // reports 30000 as available; a sum above the limit reports 0.
                        return sum + request.GetTotalAmount <= MaxCustomerDestinationAmount;
                    })
                    .OverridePropertyName("amount")
                    .WithMessage("maxAmountForThisDestinationReached")
                    .WithState(_ => new { availableAmount });
            });
        }

        /// <summary>
        /// Runs the same check as the rule, but for a bare destination and total rather than a
        /// DbPayroll.
        /// </summary>
        public async Task<bool> IsAvailableToUse(string destination, long amountTotal, CancellationToken ct)
        {
            var sum = await GetCurrentSumAsync(destination, ct);


            return sum + amountTotal <= MaxCustomerDestinationAmount;
        }

        Task<long> GetCurrentSumAsync(string destination, CancellationToken ct)
        {
            // Midnight of tomorrow minus one millisecond is the last instant of today in UTC, so
            // payrolls from all of today are included.
            var today = DateTime.UtcNow.Date.AddDays(1).AddMilliseconds(-1);
            var firstDayOfMonth = today.FirstDayOfMonth();

            // When no payrolls match, the sum is zero.
            return _dbContext.Payrolls
                .NotDeleted()
                .Where(x => x.Gateway == PayrollGateway.QiwiPhoneNumber
                    && x.Destination == destination
                    && x.CommitmentStatus == PayrollCommitmentStatus.Confirmed
                    && x.CreatedAt >= firstDayOfMonth
                    && x.CreatedAt <= today
                )
                .SumAsync(o => o.Amount + o.Commission, ct);
        }
    }
}
