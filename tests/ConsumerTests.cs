using Core.Locking;
using Core.RabbitMqTransport;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Models;
using BatchCreate = PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchCreate;
using CreatePayrollsForCustomer = PublisherBackend.PayrollManagement.Payrolls.CreatePayrollsForCustomer;
using GeneratePayrollsForPublisher = PublisherBackend.PayrollManagement.Payrolls.GeneratePayrollsForPublisher;

namespace PublisherBackend.PayrollManagement.Tests;

/// <summary>The bus consumers the host runs, fed through the bus as the backend feeds them.</summary>
[Collection(nameof(PayrollCollection))]
public class ConsumerTests(TestHost host)
{
    [Fact]
    public async Task GeneratePayrolls_creates_a_payroll_for_each_customer_balance_above_the_minimum()
    {
        var publisherId = Publisher();
        // The test expects c-2's 99 to fall below the publisher's minimum while 5000 and 300 do
        // not. Only c-3 has a registration, so its payroll goes to wallet-3.
        await host.Store(Balance(publisherId, "c-1", 5_000), Balance(publisherId, "c-2", 99), Balance(publisherId, "c-3", 300),
            new DbCustomerRegistration { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = "c-3", PayrollDestination = "wallet-3" });

        await host.Publish(new GeneratePayrollsForPublisher.EventOut(publisherId));

        // The event is handled asynchronously, so the test waits for both payrolls before reading
        // them. Reading at once could find none or only one.
        await TestHost.Eventually(async () => (await Payrolls(publisherId)).Count == 2);
        var payrolls = await Payrolls(publisherId);
        // Payrolls come back ordered by customer id, which gives the order c-1 then c-3. c-1 has
        // no registration, and its payroll is paid to its own customer id.
        Assert.Equal([("c-1", 5_000L, "c-1"), ("c-3", 300L, "wallet-3")], payrolls.Select(x => (x.CustomerId, x.Amount, x.Destination)));
        Assert.All(payrolls, x => Assert.Equal(PayrollCheckStatus.Approved, x.CheckStatus));
        // The paid balances drop to 0 while the skipped c-2 keeps 99. Ordering by customer id
        // gives c-1, c-2, c-3.
        Assert.Equal([0L, 99L, 0L], await host.Db(db => db.CustomerBalances.Where(x => x.PublisherId == publisherId).OrderBy(x => x.CustomerId).Select(x => x.Value).ToListAsync()));
        Assert.Equal(2, host.TakeMessages<PayrollCreatedEvent>().Count(x => x.PublisherId == publisherId));
    }

    [Fact]
    public async Task CreatePayrolls_for_a_customer_whose_balance_is_locked_is_retried_through_the_delay_queue()
    {
        var publisherId = Publisher();
        await host.Store(Balance(publisherId, "c-1", 700));
        // Holds the lock under c-1's balance key, and the test expects the consumer to find it
        // taken. The handle is kept so the lock can be released later.
        var held = await host.Services.GetRequiredService<ILockManager>().TryAcquire($"balances.{publisherId}.c-1");

        await host.Publish(new CreatePayrollsForCustomer.EventOut(publisherId, "c-1"));

        // The message should land in the delay queue exactly once, and no payroll may be made
        // while the lock is held.
        await TestHost.Eventually(() => Task.FromResult(DelayedMessages() == 1));
        Assert.Empty(await Payrolls(publisherId));
        // Releasing the lock lets the delayed message come back and create the payroll.
        held.Dispose();
        await TestHost.Eventually(async () => (await Payrolls(publisherId)).Count == 1);
    }

    /// <summary>
    /// Default pays to the registration's wallet-1, Cymelio to the RussianStandard card and
    /// Daltaren to the Psb card. Under Daltaren, a 16-digit customer id with no cards is paid to
    /// its own id. A c-2 customer owns no registration or card, so it gets no payroll.
    /// </summary>
    [Theory]
    [InlineData("DefaultPayrollGenerationStrategy", "c-1", "wallet-1")]
    [InlineData("CymelioPayrollGenerationStrategy", "c-1", "2200000000000001")]
    [InlineData("DaltarenPayrollGenerationStrategy", "c-1", "5500000000000002")]
    [InlineData("DaltarenPayrollGenerationStrategy", "1234567890123456", "1234567890123456")]
    [InlineData("DaltarenPayrollGenerationStrategy", "c-2", null)]
    [InlineData("CymelioPayrollGenerationStrategy", "c-2", null)]
    public async Task Each_strategy_pays_the_whole_balance_to_its_destination(string strategy, string customerId, string destination)
    {
        // Each case has a customer of its own; the card it holds under another publisher is not its destination.
        var customer = customerId == "c-1" ? $"c-{Guid.NewGuid():N}" : customerId;
        // The strategy is chosen per currency, and RUB matches the currency of every stored
        // balance.
        var publisherId = Publisher(x => x["config"]!["payrollManagement"]!["payrollGenerateStrategy"] = JArray.Parse($$"""[ { "currency": "RUB", "strategy": "{{strategy}}" } ]"""));
        // For c-1 cases the registration and cards belong to the case's own customer. Otherwise
        // they belong to "c-1", which leaves the customer with none.
        var cardholder = customerId == "c-1" ? customer : "c-1";
        // The last card belongs to a different random publisher, so its number 2200000000000009
        // must never become the destination.
        await host.Store(Balance(publisherId, customer, 700),
            new DbCustomerRegistration { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = cardholder, PayrollDestination = "wallet-1" },
            new DbCustomerCard { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = cardholder, Type = CustomerCardType.RussianStandard, Number = "2200000000000001" },
            new DbCustomerCard { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = cardholder, Type = CustomerCardType.Psb, Number = "5500000000000002" },
            new DbCustomerCard { Id = Guid.NewGuid(), PublisherId = Guid.NewGuid(), CustomerId = cardholder, Type = CustomerCardType.RussianStandard, Number = "2200000000000009" });

        // The consumer acks even when it makes no payroll, as in the null-destination cases.
        Assert.Equal(BusConsumingResult.Ack, await Consume(publisherId, customer));

        var payrolls = await Payrolls(publisherId);
        // SingleOrDefault yields null when no payroll exists, which is what the null cases expect.
        Assert.Equal(destination, payrolls.SingleOrDefault()?.Destination);
        // The 700 stays when nothing was paid and drops to 0 when one payroll took the whole
        // balance.
        Assert.Equal(payrolls.Count == 0 ? 700 : 0, await host.Db(db => db.CustomerBalances.Where(x => x.PublisherId == publisherId).SumAsync(x => x.Value)));
    }

    [Fact]
    public async Task ByReceiptsCashback_makes_one_payroll_per_unpaid_validated_receipt()
    {
        // paid already has an earlier payroll, unpaid is validated, unvalidated fails validation,
        // and plain is validated but has no item-level cashback.
        var (paid, unpaid, unvalidated, plain) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var publisherId = Publisher(x =>
        {
            x["config"]!["payrollManagement"]!["payrollGenerateStrategy"] = JArray.Parse("""[ { "currency": "RUB", "strategy": "ByReceiptsCashbackPayrollGenerationStrategy" } ]""");
            x["platform"] = JObject.Parse($$"""
                {
                  "tracks": [
                    { "customerId": "c-1", "currency": "RUB", "createdAt": "{{DateTime.UtcNow.AddDays(-1):O}}",
                      "trackReceipts": [ { "documentId": "{{unpaid}}", "cashback": 300 }, { "documentId": "{{paid}}", "cashback": 100 }, { "documentId": "{{plain}}", "cashback": 200 } ],
                      "trackReceiptItems": [ { "documentId": "{{unpaid}}", "position": 1, "cashback": 50 }, { "documentId": "{{unvalidated}}", "position": 0, "cashback": 40 } ] },
                    { "customerId": "c-1", "currency": "RUB", "createdAt": "{{DateTime.UtcNow.AddDays(-20):O}}",
                      "trackReceipts": [ { "documentId": "{{Guid.NewGuid()}}", "cashback": 900 } ] }
                  ],
                  "documents": [
                    { "id": "{{unpaid}}", "createdAt": "2026-12-01T10:00:00Z", "total": 5000, "items": [ { "total": 1000 }, { "total": 4000 } ] },
                    { "id": "{{paid}}", "createdAt": "2026-12-01T10:00:00Z", "total": 700, "items": [] },
                    { "id": "{{unvalidated}}", "createdAt": "2026-12-01T10:00:00Z", "total": 900, "items": [ { "total": 900 } ] },
                    { "id": "{{plain}}", "createdAt": "2026-12-01T10:00:00Z", "total": 800, "items": [ { "total": 800 } ] }
                  ],
                  "validationResults": [
                    { "customerId": "c-1", "documentId": "{{unpaid}}", "validationResult": { "isValid": true, "fCheck": "fn=1" } },
                    { "customerId": "c-1", "documentId": "{{paid}}", "validationResult": { "isValid": true, "fCheck": "fn=2" } },
                    { "customerId": "c-1", "documentId": "{{unvalidated}}", "validationResult": { "isValid": false } },
                    { "customerId": "c-1", "documentId": "{{plain}}", "validationResult": { "isValid": true, "fCheck": "fn=3" } }
                  ]
                }
                """);
        });
        // Linking the earlier payroll to the paid document is what marks that receipt as already
        // paid.
        var earlier = TestHost.NewPayroll(publisherId, "c-1", 100);
        earlier.PayrollDocument = new PayrollDocument { DocumentId = paid, ReceiptId = paid, PublisherId = publisherId, CreatedAt = DateTimeOffset.UtcNow };
        await host.Store(Balance(publisherId, "c-1", 1_000), earlier);

        Assert.Equal(BusConsumingResult.Ack, await Consume(publisherId, "c-1"));

        // The earlier payroll is excluded, and sorting by amount fixes the order as plain then
        // unpaid.
        var created = await host.Db(db => db.Payrolls.Include(x => x.PayrollDocument).Where(x => x.PublisherId == publisherId && x.Id != earlier.Id).OrderBy(x => x.Amount).ToListAsync());
        // unpaid = 300 receipt cashback + 50 item cashback = 350. plain = 200. unvalidated's 40 is
        // dropped because its check is invalid, and paid's 100 because it was paid before.
        Assert.Equal([(200L, plain), (350L, unpaid)], created.Select(x => (x.Amount, x.PayrollDocument!.DocumentId)));
        var properties = JObject.Parse(created[1].DestinationProperties!);
        // Total is the document total of 5000, and FCheck comes from the validation result.
        // CashbackAmount 4000 is the total of item position 1, the item that carried the 50
        // cashback.
        Assert.Equal((5000L, 4000L, "fn=1"), (properties.Value<long>("Total"), properties.Value<long>("CashbackAmount"), properties.Value<string>("FCheck")));
        // plain has no item-level cashback, so its CashbackAmount is 0.
        Assert.Equal(0L, JObject.Parse(created[0].DestinationProperties!).Value<long>("CashbackAmount"));
        // 1000 − 200 − 350 = 450 remains on the balance.
        Assert.Equal(450, await host.Db(db => db.CustomerBalances.Where(x => x.PublisherId == publisherId).SumAsync(x => x.Value)));
    }

    [Fact]
    public async Task CreatePayrolls_rejects_a_red_customer_in_strategy3_and_marks_its_payrolls_red_in_strategy4()
    {
        var strict = Publisher();
        var lenient = Publisher(x =>
        {
            x["config"]!["publisherSettings"]!["workMode"] = "Strategy4";
            x["config"]!["publisherSettings"]!["isModerated"] = true;
        });
        foreach (var publisherId in new[] { strict, lenient })
        {
            await host.Store(Balance(publisherId, "c-1", 700),
                TestHost.NewReport(publisherId, "c-1", "red"));
        }

        // Drains the messages gathered so far, so the final check sees only what these two runs
        // publish.
        host.TakeMessages<PayrollCreatedEvent>();
        Assert.Equal(BusConsumingResult.Reject, await Consume(strict, "c-1"));
        Assert.Equal(BusConsumingResult.Ack, await Consume(lenient, "c-1"));

        Assert.Empty(await Payrolls(strict));
        // In Strategy4 the red customer still gets a payroll, marked HasRed, but no
        // PayrollCreatedEvent is published for it.
        Assert.Equal(PayrollCheckStatus.HasRed, Assert.Single(await Payrolls(lenient)).CheckStatus);
        Assert.DoesNotContain(host.TakeMessages<PayrollCreatedEvent>(), x => x.PublisherId == lenient);
    }

    [Fact]
    public async Task CreatePayrolls_rejects_a_customer_below_the_minimum_cashback_and_an_unknown_strategy_fails()
    {
        var minimum = Publisher(x => x["config"]!["publisherSettings"]!["minimumCashbackAmount"] = 1_000);
        var unknown = Publisher(x => x["config"]!["payrollManagement"]!["payrollGenerateStrategy"] = JArray.Parse("""[ { "currency": "RUB", "strategy": "Lottery" } ]"""));
        await host.Store(Balance(minimum, "c-1", 700), Balance(unknown, "c-1", 700));

        // 700 is under the 1000 minimum, so the consumer rejects the message.
        Assert.Equal(BusConsumingResult.Reject, await Consume(minimum, "c-1"));
        // An unknown strategy name does not return Reject; the ArgumentException comes out of
        // Consume itself.
        await Assert.ThrowsAsync<ArgumentException>(() => Consume(unknown, "c-1"));
    }

    [Fact]
    public async Task BatchStatusChange_approves_the_matching_payrolls_in_batches()
    {
        var publisherId = Publisher();
        await host.Store(TestHost.NewPayroll(publisherId, "c-1"), TestHost.NewPayroll(publisherId, "c-1"), TestHost.NewPayroll(publisherId, "c-1"),
            TestHost.NewPayroll(publisherId, "c-2", createdAt: DateTime.UtcNow.AddDays(-3)));

        await host.Publish(new BatchCreate.EventOut(Filters(), BatchCreate.PayrollsOperation.Approve, publisherId));

        // The three c-1 payrolls were created now and match the filters.
        await TestHost.Eventually(async () => (await Payrolls(publisherId)).Count(x => x.CheckStatus == PayrollCheckStatus.Approved) == 3);
        // c-2's payroll, created three days ago, lies outside the one-day range of Filters, so its
        // check status stays null.
        Assert.Null((await Payrolls(publisherId)).Single(x => x.CustomerId == "c-2").CheckStatus);
    }

    [Fact]
    public async Task BatchStatusChange_rejects_the_commitments_of_red_customers_with_a_refund()
    {
        var publisherId = Publisher();
        var payroll = TestHost.NewPayroll(publisherId, "c-1", 600);
        await host.Store(payroll, TestHost.NewPayroll(publisherId, "c-2", 900),
            TestHost.NewReport(publisherId, "c-1", "red"));
        var filters = Filters();
        // Only c-1 has a red report, so only its payroll matches.
        filters.FraudLevels = ["red"];

        await host.Publish(new BatchCreate.EventOut(filters, BatchCreate.PayrollsOperation.SetCommitmentStatusRejected, publisherId));

        await TestHost.Eventually(async () => (await Payrolls(publisherId)).Any(x => x.CommittedAt != null));
        // The rejected commitment shows as Rejected when read back through the Payroll.Get query.
        Assert.Equal(PayrollPageItemStatus.Rejected, (await host.Send(new Payroll.Get.Query(publisherId, payroll.Id))).Status);
        Assert.Null((await Payrolls(publisherId)).Single(x => x.CustomerId == "c-2").CommittedAt);
        // No balance was stored, so the 600 in the sum is the refund of c-1's 600 payroll.
        Assert.Equal(600, await host.Db(db => db.CustomerBalances.Where(x => x.PublisherId == publisherId).SumAsync(x => x.Value)));
    }

    [Fact]
    public async Task BatchStatusChange_is_refused_without_fraud_levels_or_a_date_range()
    {
        var filters = new GetPayrollsFilters { CustomerId = "c-1", FraudLevels = ["white"], CreatedAtFrom = DateTime.UtcNow };

        // Validation fails inside Publish itself, before any consumer runs. In this case the
        // creation range has a start but no end.
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() =>
            host.Publish(new BatchCreate.EventOut(filters, BatchCreate.PayrollsOperation.Approve, Guid.NewGuid())));
        // CreatedAtFrom is still set from the first case, while fraud levels are now empty and the
        // update range is complete.
        filters.FraudLevels = [];
        filters.UpdatedAtFrom = filters.UpdatedAtTo = DateTime.UtcNow;
        await Assert.ThrowsAsync<FluentValidation.ValidationException>(() =>
            host.Publish(new BatchCreate.EventOut(filters, BatchCreate.PayrollsOperation.Approve, Guid.NewGuid())));
    }

    /// <summary>A publisher paying through QiwiPhone, which takes no commission.</summary>
    private Guid Publisher(Action<JObject> configure = null) => host.AddPublisher(x =>
    {
        x["config"]!["publisherSettings"]!["payrollGateways"]![0]!["defaultGateway"] = "QiwiPhone";
        configure?.Invoke(x);
    });

    /// <summary>
    /// The range runs from one day back to a minute ahead, so payrolls made during the test match
    /// and ones dated three days back do not.
    /// </summary>
    private static GetPayrollsFilters Filters() => new()
    {
        FraudLevels = ["white"], CreatedAtFrom = DateTime.UtcNow.AddDays(-1), CreatedAtTo = DateTime.UtcNow.AddMinutes(1)
    };

    /// <summary>
    /// Every balance is in RUB, the currency the strategy configs name.
    /// </summary>
    private static DbCustomerBalance Balance(Guid publisherId, string customerId, long value) =>
        new() { PublisherId = publisherId, CustomerId = customerId, Currency = "RUB", Value = value };

    /// <summary>
    /// Resolves the consumer from the host and calls it directly, so the test gets its result, or
    /// any exception it throws, synchronously.
    /// </summary>
    private Task<BusConsumingResult> Consume(Guid publisherId, string customerId) =>
        host.Run<IBusConsumer<CreatePayrollsForCustomer.EventIn>, BusConsumingResult>(x => x.Consume(new CreatePayrollsForCustomer.EventIn(publisherId, customerId)));

    /// <summary>
    /// AsNoTracking reads the current rows from the database rather than tracked entities. Several
    /// assertions rely on the ordering by customer id.
    /// </summary>
    private Task<List<DbPayroll>> Payrolls(Guid publisherId) =>
        host.Db(db => db.Payrolls.AsNoTracking().Where(x => x.PublisherId == publisherId).OrderBy(x => x.CustomerId).ToListAsync());

    private uint DelayedMessages()
    {
        using var channel = host.Services.GetRequiredService<RabbitMqConnection>().CreateChannel();
        // DeclareQueue returns the name of the queue the bus uses for the delayed event, and the
        // count comes from that queue. The channel is disposed when the method returns.
        return channel.MessageCount(host.Services.GetRequiredService<BusSender>().DeclareQueue(channel, typeof(CreatePayrollsForCustomer.EventDelayed)));
    }
}
