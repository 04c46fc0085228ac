/*
 * Combines the payroll filters with paging limits and a sort choice, and turns that choice into an
 * ordered query over PayrollWithCustomerStatistic rows. SortQueryable maps each sort option to an
 * ordering. GetPayrollsPageRequestValidator requires a cashback currency when sorting by
 * TotalCashback, and allows only known level names or blanks in the fraud level arrays.
 */
using System;
using System.Linq;

using Core.Contracts.Http;
using Core.Storage.EntityFrameworkCore.Http;

using FluentValidation;

using PublisherBackend.Storage.Views;

namespace PublisherBackend.PayrollManagement;

public class GetPayrollsPageRequest : GetPayrollsFilters, IPagingOptions, IQueryableSortOptions<PayrollWithCustomerStatistic, GetPayrollsPageRequest.PayrollsSortOptions>
{
    public uint Page { get; set; }

    public uint? PageCount { get; set; }

    /// <summary>
    /// It has no setter or initializer, so it is always 0.
    /// </summary>
    public uint MinPageCount { get; }

    public uint MaxPageCount => 100;

    public uint DefaultPageCount => 10;

    public PayrollsSortOptions SortBy { get; set; }

    public SortOptionsDirection? SortDirection { get; set; }

    /// <summary>
    /// Only CreatedAt falls back to descending when SortDirection is null; every other option uses
    /// GetValueOrDefault, which gives the enum's zero member. For example, SortBy = UpdatedAt with
    /// no direction orders by default(SortOptionsDirection). The date, customer, currency and
    /// amount options add a descending Id tie-break, so pages are stable when values are equal. The
    /// three statistic options add none, which leaves the order of equal values to the source.
    /// </summary>
    public IOrderedQueryable<PayrollWithCustomerStatistic> SortQueryable(IQueryable<PayrollWithCustomerStatistic> source) =>
        SortBy switch
        {
            PayrollsSortOptions.CreatedAt => source
                .OrderByWithOrderDirection(o => o.CreatedAt, SortDirection ?? SortOptionsDirection.Desc)
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.UpdatedAt => source
                .OrderByWithOrderDirection(o => o.UpdatedAt, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.CustomerId => source
                .OrderByWithOrderDirection(o => o.CustomerId, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.Currency => source
                .OrderByWithOrderDirection(o => o.Currency, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.Amount => source
                .OrderByWithOrderDirection(o => o.Amount, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.CheckedAt => source
                .OrderByWithOrderDirection(o => o.CheckedAt, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.ExecutedAt => source
                .OrderByWithOrderDirection(o => o.ExecutedAt, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.CommittedAt => source
                .OrderByWithOrderDirection(o => o.CommittedAt, SortDirection.GetValueOrDefault())
                .ThenByDescending(o => o.Id),
            PayrollsSortOptions.TotalReceiptsCount => source
                .OrderByWithOrderDirection(o => o.TotalReceiptsCount, SortDirection.GetValueOrDefault()),
            PayrollsSortOptions.LastWeekAverageDayReceiptsCount => source
                .OrderByWithOrderDirection(o => o.LastWeekAverageDayReceiptsCount, SortDirection.GetValueOrDefault()),
            PayrollsSortOptions.RewardablePositionsOfTotalPercent => source
                .OrderByWithOrderDirection(o => o.RewardablePositionsOfTotalPercent, SortDirection.GetValueOrDefault()),
            _ => throw new ArgumentOutOfRangeException()
        };

    /// <summary>
    /// Chooses the column that SortQueryable orders by.
    /// </summary>
    public enum PayrollsSortOptions
    {
        CreatedAt,
        UpdatedAt,
        CustomerId,
        Currency,
        Amount,
        CheckedAt,
        ExecutedAt,
        CommittedAt,
        TotalReceiptsCount,
        LastWeekAverageDayReceiptsCount,
        RewardablePositionsOfTotalPercent,
        TotalCashback
    }
}

public class GetPayrollsPageRequestValidator : AbstractValidator<GetPayrollsPageRequest>
{
    /// <summary>
    /// These are the allowed level names. Enumerable.Contains uses default string equality, so
    /// matching is case-sensitive.
    /// </summary>
    private static readonly string[] Levels = { "green", "red", "yellow", "violet", "white" };

    public GetPayrollsPageRequestValidator()
    {
        // The currency rule applies only when sorting by TotalCashback; with any other sort,
        // TotalCashbackCurrency may be empty.
        When(o => o.SortBy == GetPayrollsPageRequest.PayrollsSortOptions.TotalCashback, () =>
        {
            RuleFor(o => o.TotalCashbackCurrency).NotEmpty().WithMessage("missing");
        });
        
        // A null array passes and blank entries are skipped. For example, ["red", ""] is valid,
        // but ["Red"] fails because matching is case-sensitive.
        RuleFor(x => x.FraudLevels)
            .Must(x => x == null || x.All(y => string.IsNullOrWhiteSpace(y) || Levels.Contains(y)))
            .WithMessage("invalid");

        // Applies the same rule to the destination fraud levels.
        RuleFor(x => x.DestinationFraudLevels)
            .Must(x => x == null || x.All(y => string.IsNullOrWhiteSpace(y) || Levels.Contains(y)))
            .WithMessage("invalid");
    }
}
