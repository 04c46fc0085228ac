/*
 * Caps at 400,000 the amount plus commission of successful, not-deleted YandexKassa payrolls per
 * destination, counted from FirstDayOfMonth of today through the end of today UTC. A rule that
 * applies only to YandexKassa payrolls rejects one whose total would push that sum past the cap,
 * and IsAvailableToUse runs the same comparison for a bare destination and total.
 */
using Core.Storage.EntityFrameworkCore;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Extensions;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.GatewayAmountValidation;

public class YaKassaPayrollAmountForGatewayValidator: AbstractValidator<DbPayroll>, IPayrollAmountForGatewayValidator
{
    private readonly PublisherBackendDbContext _dbContext;

    private const long MaxCustomerDestinationAmount = 400_000;

    public YaKassaPayrollAmountForGatewayValidator(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;

        // Both the MustAsync predicate and WithState use this variable, so the reported state is
        // the headroom just computed: a sum of 350,000 gives 50,000, and a sum of 450,000 gives 0.
        long availableAmount = 0;

        When(o => o.Gateway == PayrollGateway.YandexKassa,
            () =>
            {
                RuleFor(o => o).MustAsync(async (request, ct) =>
                    {
                        var sum = await GetCurrentSumAsync(request.Destination, ct);

                        availableAmount = Math.Max(0, MaxCustomerDestinationAmount - sum);

                        // The cap is inclusive: a sum of 390,000 plus a total of 10,000 passes.
                        return sum + request.GetTotalAmount <= MaxCustomerDestinationAmount;
                    }).OverridePropertyName("amount")
                    .WithMessage("maxAmountForThisDestinationReached")
                    .WithState(_ => new
                    {
                        availableAmount, 
                    });
            });
    }

    public async Task<bool> IsAvailableToUse(string destination, long amountTotal, CancellationToken ct)
    {
        return await GetCurrentSumAsync(destination, ct) + amountTotal <= MaxCustomerDestinationAmount;
    }

    private Task<long> GetCurrentSumAsync(string destination, CancellationToken ct)
    {
        // Sets the end of the current UTC day, 23:59:59.999, as the inclusive upper bound on
        // CreatedAt.
        var today = DateTime.UtcNow.Date.AddDays(1).AddMilliseconds(-1);
        var firstMonthOfYear = today.FirstDayOfMonth();

        return _dbContext.Payrolls
            .NotDeleted()
            .Where(x => x.Gateway == PayrollGateway.YandexKassa && x.Destination == destination && x.CommitmentStatus == PayrollCommitmentStatus.Success &&
                        x.CreatedAt >= firstMonthOfYear && x.CreatedAt <= today)
            .SumAsync(o => o.Amount + o.Commission, ct);
    }
}
