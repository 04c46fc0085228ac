/*
 * Checks listing and counting of one publisher's payrolls: sort keys, paging, fraud-level and
 * status filters, and the statistics and fraud reports attached to each item. InitializeAsync runs
 * before every test on a new instance, so each test gets its own publisher with the same three
 * payrolls. It also stores two rows that must never appear: a deleted payroll and one belonging to
 * another publisher. Results are compared as strings of 1, 2 and 3 built by Names, so any
 * unexpected row shows up as ?.
 */
using Core.Antifraud;
using Core.Contracts.Http;
using PublisherBackend.Storage.Models;
using static PublisherBackend.PayrollManagement.GetPayrollsPageRequest;

namespace PublisherBackend.PayrollManagement.Tests;

/// <summary>The list page and the count, on three payrolls of one publisher with statistics and fraud reports (c-1's newest is green).</summary>
[Collection(nameof(PayrollCollection))]
public class PayrollsPageTests(TestHost host) : IAsyncLifetime
{
    private Guid _publisherId;
    private DbPayroll _first, _second, _third;

    public async Task InitializeAsync()
    {
        _publisherId = host.AddPublisher();
        // All times hang off one start three hours back: the three payrolls are created one hour
        // apart in order, while UpdatedAt puts the first last, at start + 3 hours.
        var start = DateTime.UtcNow.AddHours(-3);
        _first = TestHost.NewPayroll(_publisherId, "c-1", 100, createdAt: start);
        _second = TestHost.NewPayroll(_publisherId, "c-2", 300, createdAt: start.AddHours(1));
        _third = TestHost.NewPayroll(_publisherId, "c-3", 200, createdAt: start.AddHours(2));
        // The first is approved, executed and committed, the second is disapproved, and the third
        // stays unchecked; this drives the status filter cases.
        _first.CheckedAt = start; _first.CheckStatus = PayrollCheckStatus.Approved; _first.UpdatedAt = start.AddHours(3);
        _first.ExecutedAt = start.AddMinutes(1); _first.CommittedAt = start.AddMinutes(2);
        _second.CheckedAt = start.AddMinutes(10); _second.CheckStatus = PayrollCheckStatus.Disapproved;
        // Currencies EUR, RUB and USD give the Currency sort order 2,1,3.
        _second.Currency = "EUR";
        _third.Currency = "USD";
        // This red report on c-1 is older than the green one stored below, so c-1's newest level
        // is green.
        var olderRed = TestHost.NewReport(_publisherId, "c-1", "red");
        olderRed.CreatedAt = start;
        // The deleted payroll and the one under a random publisher are both c-1's, stored to prove
        // they are left out; either would show as ? in Names.
        var deleted = TestHost.NewPayroll(_publisherId, "c-1", 50);
        deleted.DeletedAt = DateTime.UtcNow;
        // Statistics exist for c-1 and c-2 only, so c-3 has no cashback, receipt counts or
        // percentages.
        await host.Store(_first, _second, _third, deleted, TestHost.NewPayroll(Guid.NewGuid(), "c-1", 70),
            Statistic("c-1", """{"RUB": 500}""", 10, 1.5f, 20),
            Statistic("c-2", """{"RUB": 100}""", 30, 0.5f, 10),
            TestHost.NewReport(_publisherId, "c-2", "red", _second.Id, FraudReportEntityType.Customer),
            TestHost.NewReport(_publisherId, "c-1", "green", _first.Id, FraudReportEntityType.Customer), olderRed,
            TestHost.NewReport(_publisherId, _third.Destination, "yellow", _third.Id, FraudReportEntityType.Destination));
    }

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Worked orders: Amount 100, 200, 300 gives 1,3,2, and UpdatedAt at +1h, +2h, +3h gives 2,3,1.
    /// Receipts 10 and 30 give 1 before 2, with the third, which has no statistics, ahead of both,
    /// as for the other two statistic keys. CreatedAt expects the newest first.
    /// </summary>
    [Theory]
    [InlineData(PayrollsSortOptions.CreatedAt, "3,2,1")]
    [InlineData(PayrollsSortOptions.UpdatedAt, "2,3,1")]
    [InlineData(PayrollsSortOptions.Currency, "2,1,3")]
    [InlineData(PayrollsSortOptions.Amount, "1,3,2")]
    [InlineData(PayrollsSortOptions.TotalReceiptsCount, "3,1,2")]
    [InlineData(PayrollsSortOptions.LastWeekAverageDayReceiptsCount, "3,2,1")]
    [InlineData(PayrollsSortOptions.RewardablePositionsOfTotalPercent, "3,2,1")]
    public async Task Get_sorts_by_each_key(PayrollsSortOptions sortBy, string expected)
    {
        var page = await Get(new GetPayrollsPageRequest { SortBy = sortBy });

        Assert.StartsWith(expected, Names(page));
    }

    [Fact]
    public async Task Get_pages_and_sorts_descending()
    {
        // Descending by amount the order is 2 (300), 3 (200), 1 (100). Page 1 with PageCount 2
        // skips the first two and leaves only 1, so pages count from 0 and PageCount is the page
        // size.
        var page = await Get(new GetPayrollsPageRequest
        {
            SortBy = PayrollsSortOptions.Amount, SortDirection = SortOptionsDirection.Descending, Page = 1, PageCount = 2
        });

        Assert.Equal("1", Names(page));
    }

    [Fact]
    public async Task Get_by_total_cashback_keeps_customers_with_cashback_in_the_currency_in_its_order()
    {
        // Only c-1 (500 RUB) and c-2 (100 RUB) have statistics, so the third is dropped. The unset
        // direction puts 500 first, Ascending reverses it, and adding the red filter keeps only 2.
        var request = new GetPayrollsPageRequest { SortBy = PayrollsSortOptions.TotalCashback, TotalCashbackCurrency = "RUB" };

        Assert.Equal("1,2", Names(await Get(request)));
        request.SortDirection = SortOptionsDirection.Ascending;
        Assert.Equal("2,1", Names(await Get(request)));
        request.FraudLevels = ["red"];
        Assert.Equal("2", Names(await Get(request)));
    }

    /// <summary>
    /// Customer levels come from c-1's newest report (green, not the older red), red for c-2, and
    /// white for c-3, which has no customer report. Destination levels are yellow for the third and
    /// white for the other two. Several levels act as alternatives, and both lists must match when
    /// both are given.
    /// </summary>
    [Theory]
    [InlineData(new[] { "red" }, null, "2")]
    [InlineData(new[] { "white" }, null, "3")]
    [InlineData(new[] { "red", "white" }, null, "3,2")]
    [InlineData(new[] { "green", "red" }, null, "2,1")]
    [InlineData(null, new[] { "yellow" }, "3")]
    [InlineData(new[] { "green" }, new[] { "white" }, "1")]
    public async Task Get_filters_by_customer_and_destination_fraud_levels(string[] levels, string[] destinationLevels, string expected)
    {
        var page = await Get(new GetPayrollsPageRequest { FraudLevels = levels, DestinationFraudLevels = destinationLevels });

        Assert.Equal(expected, Names(page));
        // Count must agree with the page length for the same filters; every expected string in
        // these rows is non-empty, so Split gives the row count.
        Assert.Equal(expected.Split(',').Length,
            await host.Run<IPayrollsManager, int>(m => m.Count(new GetPayrollsFilters { FraudLevels = levels, DestinationFraudLevels = destinationLevels }, _publisherId)));
    }

    [Fact]
    public async Task Get_attaches_the_fraud_reports_and_statistics_of_each_payroll()
    {
        var page = await Get(new GetPayrollsPageRequest { SortBy = PayrollsSortOptions.Amount });

        // The second row carries its customer's red report and the c-2 statistic, whose cashback
        // JSON is read back as a dictionary keyed by currency.
        var second = page.Single(x => x.Id == _second.Id);
        Assert.Equal("red", Assert.Single(second.FraudReports).Level);
        Assert.Equal(100, second.CustomerStatistics.TotalCashback["RUB"]);
        // The third row's only report is the yellow one filed on its destination.
        Assert.Equal("yellow", Assert.Single(page.Single(x => x.Id == _third.Id).FraudReports).Level);
        Assert.Equal(PayrollPageItemStatus.Disapproved, second.Status);
    }

    [Theory]
    [InlineData(PayrollPageItemStatus.New, "3")]
    [InlineData(PayrollPageItemStatus.Disapproved, "2")]
    [InlineData(PayrollPageItemStatus.Paid, "")]
    public async Task Get_and_count_filter_by_status(PayrollPageItemStatus status, string expected)
    {
        // The third is the only unchecked payroll and the second the only disapproved one; none
        // counts as Paid, not even the first with ExecutedAt and CommittedAt set.
        var page = await Get(new GetPayrollsPageRequest { Status = status });

        Assert.Equal(expected, Names(page));
        Assert.Equal(page.Count, await host.Run<IPayrollsManager, int>(m => m.Count(new GetPayrollsFilters { Status = status }, _publisherId)));
    }

    [Fact]
    public async Task Get_rejects_an_unknown_fraud_level_and_cashback_sort_without_currency()
    {
        // Levels are compared as written, so capitalised Red is refused as unknown.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => Get(new GetPayrollsPageRequest { FraudLevels = ["Red"] }));
        // Sorting by TotalCashback is refused unless TotalCashbackCurrency is given.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() => Get(new GetPayrollsPageRequest { SortBy = PayrollsSortOptions.TotalCashback }));
    }

    private async Task<IReadOnlyCollection<PayrollDto>> Get(GetPayrollsPageRequest request) =>
        (await host.Run<IPayrollsManager, Core.Contracts.IReadOnlyCollectionDto<PayrollDto>>(m => m.Get(request, _publisherId))).Items;

    private string Names(IEnumerable<PayrollDto> page) =>
        string.Join(",", page.Select(x => x.Id == _first.Id ? "1" : x.Id == _second.Id ? "2" : x.Id == _third.Id ? "3" : "?"));

    /// <summary>
    /// TotalCashback is stored as JSON text mapping currency to amount.
    /// </summary>
    private DbCustomerStatistic Statistic(string customerId, string cashback, long receipts, float average, float percent) => new()
    {
        PublisherId = _publisherId, CustomerId = customerId, TotalCashback = cashback, TotalReceiptsCount = receipts,
        LastWeekAverageDayReceiptsCount = average, RewardablePositionsOfTotalPercent = percent
    };
}
