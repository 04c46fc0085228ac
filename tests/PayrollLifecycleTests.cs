/*
 * Drives the payroll manager through its public calls on the shared host, then checks both the
 * returned data and what was stored: status, the PayrollCreatedEvent queue, soft deletes and
 * customer balances. Each test creates its own publisher and stores payrolls built by
 * TestHost.NewPayroll. It then acts through the private helpers at the bottom, each of which runs
 * in a DI scope of its own, and reads the database again. Balances are summed per publisher and
 * customer, so each refund shows up as a difference from zero.
 */
using Core.Antifraud;
using Core.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.Exceptions;
using PublisherBackend.Storage.Models;
using CheckStatus = PublisherBackend.PayrollManagement.Payrolls.CheckStatus;

namespace PublisherBackend.PayrollManagement.Tests;

/// <summary>Status changes, deletes and releases of stored payrolls, with their balance refunds.</summary>
[Collection(nameof(PayrollCollection))]
public class PayrollLifecycleTests(TestHost host)
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own publisher, and rows
    /// other tests left in the shared database carry other publisher ids.
    /// </summary>
    private readonly Guid _publisherId = host.AddPublisher();

    [Fact]
    public async Task Update_approves_once_and_publishes_the_payroll_for_execution()
    {
        var payroll = await Stored(TestHost.NewPayroll(_publisherId, "c-1"));
        // Drains what the queue already holds, so the TakeMessages call after the update returns
        // only messages sent from here on.
        host.TakeMessages<PayrollCreatedEvent>();

        var dto = await Update(payroll.Id, new PayrollUpdateRequest(PayrollCheckStatus.Approved));

        Assert.Equal(PayrollPageItemStatus.Approved, dto.Status);
        // The message sent after approval must carry this payroll's id and its destination.
        Assert.Contains(host.TakeMessages<PayrollCreatedEvent>(), x => x.Id == payroll.Id && x.Destination == payroll.Destination);
        // A second check decision is refused: once the payroll is approved, a change to
        // Disapproved fails validation with a single error on the CheckStatus property.
        var again = await Assert.ThrowsAsync<ValidationException>(() => Update(payroll.Id, new PayrollUpdateRequest(PayrollCheckStatus.Disapproved)));
        Assert.Equal("CheckStatus", Assert.Single(again.Errors).PropertyName);
        // An id with no stored payroll raises the domain's not-found exception, not a validation
        // error.
        await Assert.ThrowsAsync<PayrollNotFoundException>(() => Update(Guid.NewGuid(), new PayrollUpdateRequest(PayrollCheckStatus.Approved)));
    }

    [Fact]
    public async Task Get_reads_a_payroll_of_the_publisher_only()
    {
        // Amount 900 with commission 9 lets the tuple below confirm that both values come back
        // unchanged, together with the New status of an unchecked payroll.
        var payroll = await Stored(TestHost.NewPayroll(_publisherId, "c-1", 900), commission: 9);

        var dto = await host.Send(new Payroll.Get.Query(_publisherId, payroll.Id));

        Assert.Equal((PayrollPageItemStatus.New, 900L, 9L, "c-1"), (dto.Status, dto.Amount, dto.Commission, dto.CustomerId));
        // The same payroll id asked for under a random publisher id is not found, so reads are
        // scoped to the owning publisher.
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new Payroll.Get.Query(Guid.NewGuid(), payroll.Id)));
    }

    [Fact]
    public async Task Update_rejects_the_commitment_with_a_refund_and_keeps_a_paid_one_final()
    {
        // Rejection should refund amount plus commission: 1,000 + 20 = 1,020 on c-1's balance.
        var rejected = await Stored(TestHost.NewPayroll(_publisherId, "c-1", 1_000), commission: 20);
        // Marked paid, this payroll refunds nothing, which is why its 500 is absent from the final
        // balance.
        var paid = await Stored(TestHost.NewPayroll(_publisherId, "c-1", 500));

        Assert.Equal(PayrollPageItemStatus.Rejected, (await Update(rejected.Id, new PayrollUpdateRequest(PayrollCommitmentStatus.Rejected))).Status);
        Assert.Equal(PayrollPageItemStatus.Paid, (await Update(paid.Id, new PayrollUpdateRequest(PayrollCommitmentStatus.Paid))).Status);
        // Paid is final, so rejecting it afterwards fails validation; rejecting an already
        // rejected payroll also fails, so the refund cannot happen twice.
        await Assert.ThrowsAsync<ValidationException>(() => Update(paid.Id, new PayrollUpdateRequest(PayrollCommitmentStatus.Rejected)));
        await Assert.ThrowsAsync<ValidationException>(() => Update(rejected.Id, new PayrollUpdateRequest(PayrollCommitmentStatus.Rejected)));

        // Only the single rejection has refunded: 1,020, not 2,040 and not 1,520.
        Assert.Equal(1_020, await Balance("c-1"));
    }

    [Fact]
    public async Task Update_ignores_commitment_changes_when_the_publisher_disables_them()
    {
        // Turns the publisher's commitment switch off; with it off, the Paid request below is
        // accepted without error but leaves the status New.
        host.ChangePublisher(_publisherId, x => x["config"]!["publisherSettings"]!["isEnableCommitmentStatusChange"] = false);
        var payroll = await Stored(TestHost.NewPayroll(_publisherId, "c-1"));

        Assert.Equal(PayrollPageItemStatus.New, (await Update(payroll.Id, new PayrollUpdateRequest(PayrollCommitmentStatus.Paid))).Status);
    }

    /// <summary>
    /// Each row gives a report level, whether the report is filed on customer c-1 or on destination
    /// wallet-1, the requested check status and whether validation refuses it. Per these rows, red
    /// on the destination and violet on the customer stop an approval, and yellow does not. A
    /// disapproval is stopped by violet but not by red.
    /// </summary>
    [Theory]
    [InlineData("red", FraudReportEntityType.Destination, PayrollCheckStatus.Approved, true)]
    [InlineData("violet", FraudReportEntityType.Customer, PayrollCheckStatus.Approved, true)]
    [InlineData("yellow", FraudReportEntityType.Customer, PayrollCheckStatus.Approved, false)]
    [InlineData("violet", FraudReportEntityType.Customer, PayrollCheckStatus.Disapproved, true)]
    [InlineData("red", FraudReportEntityType.Customer, PayrollCheckStatus.Disapproved, false)]
    public async Task Update_is_blocked_by_fraud_levels(string level, FraudReportEntityType type, PayrollCheckStatus status, bool blocked)
    {
        var payroll = await Stored(TestHost.NewPayroll(_publisherId, "c-1", destination: "wallet-1"));
        // The report's value follows its type, so it names the same customer or destination the
        // payroll holds, and it references the payroll id.
        await host.Store(TestHost.NewReport(_publisherId, type == FraudReportEntityType.Customer ? "c-1" : "wallet-1", level, payroll.Id, type));

        var update = () => Update(payroll.Id, new PayrollUpdateRequest(status));

        // A blocked update must fail with exactly one error whose message mentions the fraud
        // level; an allowed one just has to complete.
        if (blocked) Assert.Contains("fraud level", Assert.Single((await Assert.ThrowsAsync<ValidationException>(update)).Errors).ErrorMessage);
        else await update();
    }

    [Fact]
    public async Task BulkUpdate_counts_matching_and_changed_payrolls_separately()
    {
        // Approved before the bulk call, so the approval below matches it but has nothing to
        // change: this is the gap between 3 matched and 2 affected.
        var approved = TestHost.NewPayroll(_publisherId, "c-1");
        approved.CheckedAt = DateTime.UtcNow;
        approved.CheckStatus = PayrollCheckStatus.Approved;
        // A payroll on a non-default gateway, the only one the gateway filter below could match.
        var qiwi = TestHost.NewPayroll(_publisherId, "c-2", gateway: PayrollGateway.QiwiWallet);
        await host.Store(approved, qiwi, TestHost.NewPayroll(_publisherId, "c-3"));

        var all = await BulkUpdate(null, new GetPayrollsFilters(), PayrollCheckStatus.Approved);
        // With neither ids nor a filter nothing is selected, so both counts stay 0 rather than
        // every payroll being approved.
        var none = await BulkUpdate(null, null, PayrollCheckStatus.Approved);
        // The listed id is on the default gateway while the filter asks for another one; the test
        // expects 0 and 0, so an id list and a filter narrow each other rather than add up.
        var byGateway = await BulkUpdate([approved.Id], new GetPayrollsFilters { Gateways = [PayrollGateway.QiwiWallet] }, PayrollCheckStatus.Approved);

        Assert.Equal((3u, 2u), (all.TotalCount, all.AffectedCount));
        Assert.Equal((0u, 0u), (none.TotalCount, none.AffectedCount));
        Assert.Equal((0u, 0u), (byGateway.TotalCount, byGateway.AffectedCount));
    }

    [Fact]
    public async Task Delete_refunds_the_total_amount_unless_violet_or_already_executed()
    {
        // Deleting refunds amount plus commission: 700 + 30 = 730.
        var deleted = await Stored(TestHost.NewPayroll(_publisherId, "c-1", 700), commission: 30);
        var executed = TestHost.NewPayroll(_publisherId, "c-1");
        // Setting ExecutedAt alone is enough to make a later delete fail.
        executed.ExecutedAt = DateTime.UtcNow;
        var violet = TestHost.NewPayroll(_publisherId, "c-2");
        // The violet report is filed on c-2 and references that payroll, so it leaves the refund
        // check on c-1 untouched.
        await host.Store(executed, violet, TestHost.NewReport(_publisherId, "c-2", "violet", violet.Id));

        await host.Run<IPayrollsManager>(m => m.Delete(deleted.Id, _publisherId));

        Assert.Equal(730, await Balance("c-1"));
        // The row stays in the table with DeletedAt set, and the repeated delete at the end
        // reports it as not found.
        Assert.NotNull((await host.Db(db => db.Payrolls.SingleAsync(x => x.Id == deleted.Id))).DeletedAt);
        Assert.Equal("alreadyApproved", await DeleteError(executed.Id));
        Assert.Equal("cannotDeleteVioletFraud", await DeleteError(violet.Id));
        await Assert.ThrowsAsync<PayrollNotFoundException>(() => host.Run<IPayrollsManager>(m => m.Delete(deleted.Id, _publisherId)));
    }

    [Fact]
    public async Task BulkDelete_deletes_the_listed_payrolls_and_needs_a_selector()
    {
        var first = await Stored(TestHost.NewPayroll(_publisherId, "c-1", 100));
        var executed = TestHost.NewPayroll(_publisherId, "c-1", 200);
        executed.ExecutedAt = DateTime.UtcNow;
        await host.Store(executed, TestHost.NewPayroll(_publisherId, "c-1", 400));

        // Two ids are listed and the 400 payroll is not. TotalCount 2 counts the listed ones,
        // AffectedCount 1 leaves out the executed one, and only 100 goes back to the balance.
        var counts = await host.Run<IPayrollsManager, Core.Contracts.TotalAndAffectedCounts>(m => m.BulkDelete([first.Id, executed.Id], null, _publisherId));

        Assert.Equal((2u, 1u), (counts.TotalCount, counts.AffectedCount));
        Assert.Equal(100, await Balance("c-1"));
        // An empty id array is refused by validation even when a filter object is given.
        await Assert.ThrowsAsync<ValidationException>(() => host.Run<IPayrollsManager>(m => m.BulkDelete([], new GetPayrollsFilters(), _publisherId)));
    }

    [Fact]
    public async Task Release_of_part_refunds_the_rest_and_marks_the_payroll_paid()
    {
        // Release amounts are checked against this 1,000: 1,001 is tooBig, 700 is accepted.
        var payroll = await Stored(TestHost.NewPayroll(_publisherId, "c-1", 1_000));
        var checkedPayroll = TestHost.NewPayroll(_publisherId, "c-1");
        // With CheckedAt set the payroll counts as decided, so even a release with no amount fails
        // with alreadyApproved.
        checkedPayroll.CheckedAt = DateTime.UtcNow;
        await host.Store(checkedPayroll);

        Assert.Equal("tooBig", await ReleaseError(payroll.Id, 1_001));
        // Releasing 700 of 1,000 stores 700 as the new amount, marks the payroll Paid and refunds
        // the remaining 300.
        await host.Run<IPayrollsManager>(m => m.ReleaseAsync(payroll.Id, 700, _publisherId));

        var dto = await host.Send(new Payroll.Get.Query(_publisherId, payroll.Id));
        Assert.Equal((PayrollPageItemStatus.Paid, 700L), (dto.Status, dto.Amount));
        Assert.Equal(300, await Balance("c-1"));
        Assert.Equal("alreadyApproved", await ReleaseError(checkedPayroll.Id, null));
    }

    [Fact]
    public async Task GetAvailableGateways_lists_the_publishers_gateways_for_a_registered_customer()
    {
        // Registers c-1 with the publisher; c-2 stays unregistered and is not found below.
        await host.Store(new DbCustomerRegistration { Id = Guid.NewGuid(), PublisherId = _publisherId, CustomerId = "c-1" });

        var gateways = await host.Run<IPayrollsManager, Core.Contracts.IReadOnlyCollectionDto<PayrollGatewayForCurrency>>(m => m.GetAvailableGateways("c-1", _publisherId));

        // The default publisher data lists one currency, so exactly one entry is expected,
        // carrying its default gateway and the account id from the executor section.
        var rub = Assert.Single(gateways.Items);
        Assert.Equal(("RUB", PayrollGateway.YooMoney, "4100-test"), (rub.Currency, rub.Default, rub.YooMoneyAccountId));
        Assert.Contains(PayrollGateway.QiwiWallet, rub.Available);
        await Assert.ThrowsAsync<NotFoundException>(() => host.Run<IPayrollsManager>(m => m.GetAvailableGateways("c-2", _publisherId)));
    }

    [Fact]
    public async Task CheckStatus_counts_payrolls_by_check_status()
    {
        var approved = TestHost.NewPayroll(_publisherId, "c-1");
        approved.CheckStatus = PayrollCheckStatus.Approved;
        var disapproved = TestHost.NewPayroll(_publisherId, "c-1");
        disapproved.CheckStatus = PayrollCheckStatus.Disapproved;
        // Two unchecked payrolls of c-2 make the New count 2, and nothing lands in Unknown.
        await host.Store(approved, disapproved, TestHost.NewPayroll(_publisherId, "c-2"), TestHost.NewPayroll(_publisherId, "c-2"));

        var counts = await host.Send(new CheckStatus.Command(new GetPayrollsFilters(), _publisherId));

        Assert.Equal((0u, 1u, 1u, 2u), (counts.Unknown, counts.Approved, counts.Disapproved, counts.New));
    }

    /// <summary>
    /// Sets the commission before saving, because NewPayroll leaves it at its default.
    /// </summary>
    private async Task<DbPayroll> Stored(DbPayroll payroll, long commission = 0)
    {
        payroll.Commission = commission;
        await host.Store(payroll);
        return payroll;
    }

    private Task<PayrollDto> Update(Guid id, PayrollUpdateRequest request) =>
        host.Run<IPayrollsManager, PayrollDto>(m => m.Update(id, request, _publisherId));

    private Task<Core.Contracts.TotalAndAffectedCounts> BulkUpdate(Guid[] ids, GetPayrollsFilters filter, PayrollCheckStatus status) =>
        host.Run<IPayrollsManager, Core.Contracts.TotalAndAffectedCounts>(m => m.BulkUpdate(ids, filter, new PayrollUpdateRequest(status), _publisherId));

    /// <summary>
    /// Expects exactly one validation error and returns its message, the code the tests compare
    /// against.
    /// </summary>
    private async Task<string> DeleteError(Guid id) =>
        Assert.Single((await Assert.ThrowsAsync<ValidationException>(() => host.Run<IPayrollsManager>(m => m.Delete(id, _publisherId)))).Errors).ErrorMessage;

    private async Task<string> ReleaseError(Guid id, long? amount) =>
        Assert.Single((await Assert.ThrowsAsync<ValidationException>(() => host.Run<IPayrollsManager>(m => m.ReleaseAsync(id, amount, _publisherId)))).Errors).ErrorMessage;

    /// <summary>
    /// Sums every balance row of the customer under this test's publisher, so several refund rows
    /// add up to one figure.
    /// </summary>
    private Task<long> Balance(string customerId) =>
        host.Db(db => db.CustomerBalances.Where(x => x.PublisherId == _publisherId && x.CustomerId == customerId).SumAsync(x => x.Value));
}
