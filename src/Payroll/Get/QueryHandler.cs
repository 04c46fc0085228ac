/*
 * Loads a single payroll that must belong to the requesting publisher and maps it into a
 * PayrollDto. A display status is then derived from the payroll's timestamps. Commitment takes
 * precedence over execution, and execution over check. If the customer has a statistics row for
 * the same publisher, it is attached, with its stored cashback JSON parsed into per-key totals.
 */
using Core.Exceptions;
using Core.Serialization;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.PayrollManagement.Payroll.Get;

public class QueryHandler : IRequestHandler<Query, PayrollDto>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IJsonObjectConverter<Dictionary<string, long>> _totalCashbacksConverter;

    public QueryHandler(PublisherBackendDbContext dbContext, IJsonObjectConverter<Dictionary<string, long>> totalCashbacksConverter)
    {
        _dbContext = dbContext;
        _totalCashbacksConverter = totalCashbacksConverter;
    }

    public async Task<PayrollDto> Handle(Query request, CancellationToken cancellationToken)
    {
        // Filtering on both ids means a payroll that exists under another publisher also ends in
        // NotFoundException, just like a missing one.
        var entity = await _dbContext.Payrolls
                         .FirstOrDefaultAsync(
                             x => x.Id == request.PayrollId && x.PublisherId == request.PublisherId,
                             cancellationToken) ??
                     throw new NotFoundException();

        // Status starts as New and is only replaced below when at least one of CommittedAt,
        // ExecutedAt or CheckedAt is set.
        var result = new PayrollDto
        {
            Id = entity.Id,
            PublisherId = entity.PublisherId,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
            CheckedAt = entity.CheckedAt,
            CheckStatus = entity.CheckStatus,
            CustomerId = entity.CustomerId,
            Currency = entity.Currency,
            Amount = entity.Amount,
            Commission = entity.Commission,
            Compensation = entity.Compensation,
            ExecutedAt = entity.ExecutedAt,
            CommittedAt = entity.CommittedAt,
            CommitmentStatus = entity.CommitmentStatus,
            Status = PayrollPageItemStatus.New,
            Destination = entity.Destination,
            Gateway = entity.Gateway,
            LastStatusInGateway = entity.LastStatusInGateway
        };
        // The later lifecycle stage wins. For example, a payroll that was checked as Confirmed,
        // executed, then committed as NotPaid is reported as Rejected, not Approved or Executed.
        if (result.CommittedAt != null)
        {
            result.Status = result.CommitmentStatus switch
            {
                Storage.Models.PayrollCommitmentStatus.Paid => PayrollPageItemStatus.Paid,
                Storage.Models.PayrollCommitmentStatus.NotPaid => PayrollPageItemStatus.Rejected,
            };
        }
        else if (result.ExecutedAt != null)
        {
            result.Status = PayrollPageItemStatus.Executed;
        }
        else if (result.CheckedAt != null)
        {
            // Only reached when the payroll is neither committed nor executed. The check outcome
            // then maps Confirmed to Approved and Denied to Disapproved.
            result.Status = result.CheckStatus switch
            {
                Storage.Models.PayrollCheckStatus.Confirmed => PayrollPageItemStatus.Approved,
                Storage.Models.PayrollCheckStatus.Denied => PayrollPageItemStatus.Disapproved,
            };
        }
        // Statistics are matched on both publisher and the payroll's customer, so the same
        // customer id under another publisher is not picked up.
        var customerStatistics = await _dbContext.CustomerStatistic.Where(x => x.PublisherId == entity.PublisherId)
            .FirstOrDefaultAsync(o => o.CustomerId == entity.CustomerId, cancellationToken);

        // When no statistics row exists, CustomerStatistics is left unassigned on the result
        // rather than filled with zeros.
        if (customerStatistics != default)
        {
            // TotalCashback is stored as a JSON string. A null, empty or whitespace value becomes
            // null instead of being passed to the converter.
            result.CustomerStatistics = new()
            {
                TotalScansCount = customerStatistics.TotalScansCount,
                LastWeekAverageDayScansCount = customerStatistics.LastWeekAverageDayScansCount,
                TotalReceiptsCount = customerStatistics.TotalReceiptsCount,
                LastWeekAverageDayReceiptsCount = customerStatistics.LastWeekAverageDayReceiptsCount,
                TotalCashback = string.IsNullOrWhiteSpace(customerStatistics.TotalCashback) ? null : _totalCashbacksConverter.Deserialize(customerStatistics.TotalCashback),
                RewardablePositionsOfTotalPercent = customerStatistics.RewardablePositionsOfTotalPercent,
                PublisherId = customerStatistics.PublisherId
            };
        }

        return result;
    }
}
