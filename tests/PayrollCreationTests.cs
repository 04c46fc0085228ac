/*
 * Tests payroll creation, both through PayrollCreationRequest and through the mobile path of
 * IPayrollsManager. Each test first gives customer c-1 a RUB balance under a new publisher with
 * PublisherWithBalance, editing the configuration when needed. It then creates payrolls with
 * Create or CreateMobile. Results are checked in the returned or stored payroll, the balance, the
 * published messages, or the first validation error that Failure extracts. The cases cover
 * moderation, amount and monthly limits, fraud and phone checks, and minimum cashback. They also
 * cover destination handling for SolarStaff, Russian Post, ECommPay, the Qiwi card widget and
 * mobile gateway selection.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Exceptions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.Payroll.Create;
using PublisherBackend.PhoneVerification.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Tests;

[Collection(nameof(PayrollCollection))]
public class PayrollCreationTests(TestHost host)
{
    [Fact]
    public async Task Create_stores_the_payroll_debits_amount_plus_commission_and_auto_approves()
    {
        var publisherId = await PublisherWithBalance(10_000);

        var payroll = await Create(publisherId, 5_000, PayrollGateway.YooMoney, "4100-1");

        // YooMoney charges 2 percent, so 5_000 costs 100 in commission. The balance drops from
        // 10_000 to 4_900, and the balance event carries that same value.
        Assert.Equal((PayrollPageItemStatus.Approved, 100L), (payroll.Status, payroll.Commission));
        Assert.Equal(10_000 - 5_000 - 100, await Balance(publisherId));
        Assert.Contains(host.TakeMessages<CustomerBalanceUpdatedEvent>(), x => x.PublisherId == publisherId && x.Balance == 4_900);
        Assert.Contains(host.TakeMessages<PayrollCreatedDto>(), x => x.Id == payroll.Id && x.Status == PayrollPageItemStatus.Approved);
    }

    [Fact]
    public async Task Create_keeps_a_moderated_payroll_new_and_uses_the_default_gateway()
    {
        // With isModerated set, the payroll stays New. Gateway 0 is replaced by the currency's
        // default, YooMoney.
        var publisherId = await PublisherWithBalance(10_000, x => x["config"]!["publisherSettings"]!["isModerated"] = true);

        var payroll = await Create(publisherId, 2_000, 0, "4100-1");

        Assert.Equal((PayrollPageItemStatus.New, PayrollGateway.YooMoney), (payroll.Status, payroll.Gateway));
    }

    [Theory]
    [InlineData("USD", 5_000, PayrollGateway.YooMoney, "Currency", "invalid")]
    [InlineData("RUB", 999, PayrollGateway.YooMoney, "Amount", "tooSmall")]
    [InlineData("RUB", 50_001, PayrollGateway.YooMoney, "Amount", "tooBigForSinglePayroll")]
    [InlineData("RUB", 9_950, PayrollGateway.YooMoney, "Amount", "tooBig")]
    public async Task Create_rejects_amounts_and_currencies_outside_the_gateway_rules(string currency, long amount, PayrollGateway gateway, string property, string error)
    {
        var publisherId = await PublisherWithBalance(10_000);

        // USD is refused as a currency, 999 is under the 1_000 minimum and 50_001 is over the
        // single-payroll cap. 9_950 plus its 199 commission would need 10_149 from a 10_000
        // balance.
        var failure = await Failure(Create(publisherId, amount, gateway, "4100-1", currency));

        Assert.Equal((property, error), (failure.PropertyName, failure.ErrorMessage));
        // A refused request leaves the balance untouched.
        Assert.Equal(10_000, await Balance(publisherId));
    }

    [Theory]
    [InlineData(1_499_950, true)]
    [InlineData(1_499_951, false)]
    public async Task Create_through_Qiwi_wallet_allows_at_most_the_per_transaction_total(long amount, bool allowed)
    {
        // The QiwiWallet fee is 50, so 1_499_950 reaches a total of 1_500_000 and one more unit
        // goes over.
        var publisherId = await PublisherWithBalance(2_000_000);

        var creation = Create(publisherId, amount, PayrollGateway.QiwiWallet, "79001234567");

        // Awaiting the finished task twice reads the same single payroll.
        if (allowed) Assert.Equal(amount + 50, (await creation).Amount + (await creation).Commission);
        else Assert.Equal("maxAmountForThisDestinationReached", (await Failure(creation)).ErrorMessage);
    }

    [Fact]
    public async Task Create_counts_this_months_payrolls_against_the_monthly_limit()
    {
        // The cap is 12_000. The 5_000 payroll from a minute ago plus 7_000 reaches it exactly, so
        // a further 1_000 fails.
        var publisherId = await PublisherWithBalance(20_000,
            x => x["executor"]!["gateways"]!["YooMoney"]!["limits"]!["maximumMonthlyAmount"] = 12_000);
        await host.Store(TestHost.NewPayroll(publisherId, "c-1", 5_000, createdAt: DateTime.UtcNow.AddMinutes(-1)));

        await Create(publisherId, 7_000, PayrollGateway.YooMoney, "4100-1");

        Assert.Equal("tooBigForMonth", (await Failure(Create(publisherId, 1_000, PayrollGateway.YooMoney, "4100-1"))).ErrorMessage);
    }

    [Fact]
    public async Task Create_is_refused_to_a_customer_with_a_red_fraud_report()
    {
        var publisherId = await PublisherWithBalance(10_000);
        await host.Store(TestHost.NewReport(publisherId, "c-1", "red"));

        Assert.Equal("customerBlocked", (await Failure(Create(publisherId, 5_000, PayrollGateway.YooMoney, "4100-1"))).ErrorMessage);
    }

    [Fact]
    public async Task Create_with_phone_verification_passes_once_per_verified_code()
    {
        var publisherId = await PublisherWithBalance(10_000,
            x => x["config"]!["payrollManagement"]!["customerPermissions"]!["usePhoneVerification"] = true);
        // The registered phone is code 7 plus the number, and the Redis key for 79001234567 marks
        // it verified. The second creation fails, so the first one used that mark up.
        await host.Store(new DbCustomerRegistration { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = "c-1", PhoneCode = "7", PhoneNumber = "9001234567" });
        await host.Redis.StringSetAsync(VerificationCacheKeys.Phone(publisherId, "79001234567"), "1");

        await Create(publisherId, 2_000, PayrollGateway.YooMoney, "4100-1");

        Assert.Equal("challengeValue", (await Failure(Create(publisherId, 2_000, PayrollGateway.YooMoney, "4100-1"))).ErrorMessage);
    }

    [Fact]
    public async Task Create_requires_the_minimum_cashback_to_be_accumulated()
    {
        var publisherId = await PublisherWithBalance(10_000, x =>
        {
            // A cashback of 2_999 falls one short of the 3_000 minimum.
            x["config"]!["publisherSettings"]!["minimumCashbackAmount"] = 3_000;
            x["receipts"] = JObject.Parse("""{ "cashback": [ { "customerId": "c-1", "currency": "RUB", "amount": 2999, "createdAt": "2026-01-01T00:00:00Z" } ] }""");
        });

        Assert.Equal("minimumCashbackNotReached", (await Failure(Create(publisherId, 2_000, PayrollGateway.YooMoney, "4100-1"))).ErrorMessage);
    }

    [Fact]
    public async Task Create_through_SolarStaff_checks_the_account_and_stores_the_worker()
    {
        // c-1's SolarStaff account has worker 5, freelancer 9 and one payable card, card-1.
        var publisherId = await PublisherWithBalance(10_000, x => x["solarStaff"] = JObject.Parse("""
            { "c-1": { "workerId": 5, "freelancerId": 9, "status": "Verified",
                       "payoutMethods": { "cards": [ { "id": "card-1", "isPayable": true } ], "bankAccountSEPA": [], "bankAccountSWIFT": [], "bankAccountBIC": [], "walletWebMoney": [] } } }
            """));
        // A SolarStaff destination is JSON naming a payout method type and its id.
        const string card = """{"type":"card","id":"card-1"}""";

        var payroll = await Create(publisherId, 2_000, PayrollGateway.SolarStaff, card);

        // The worker and freelancer ids are stored in DestinationProperties.
        var stored = await host.Db(db => db.Payrolls.SingleAsync(x => x.Id == payroll.Id));
        Assert.Equal((5L, 9L), (JObject.Parse(stored.DestinationProperties!).Value<long>("WorkerId"), JObject.Parse(stored.DestinationProperties!).Value<long>("FreelancerId")));
        // An unknown card, an unknown type or a non-JSON destination is notSupported. Once the
        // account is Blocked, even the valid card is refused.
        Assert.Equal("notSupported", (await Failure(Create(publisherId, 2_000, PayrollGateway.SolarStaff, """{"type":"card","id":"card-2"}"""))).ErrorMessage);
        Assert.Equal("notSupported", (await Failure(Create(publisherId, 2_000, PayrollGateway.SolarStaff, """{"type":"paypal","id":"card-1"}"""))).ErrorMessage);
        Assert.Equal("notSupported", (await Failure(Create(publisherId, 2_000, PayrollGateway.SolarStaff, "card-1"))).ErrorMessage);
        host.ChangePublisher(publisherId, x => x["solarStaff"]!["c-1"]!["status"] = "Blocked");
        Assert.Equal("isBlocked", (await Failure(Create(publisherId, 2_000, PayrollGateway.SolarStaff, card))).ErrorMessage);
    }

    [Fact]
    public async Task Create_through_Russian_Post_stores_the_destination_encrypted()
    {
        var publisherId = await PublisherWithBalance(10_000);

        var payroll = await Create(publisherId, 2_000, PayrollGateway.RussianPostTransfer, "2200123412341234");

        // The destination is Base64 ciphertext and IV joined by a colon, decrypted with AES-CBC
        // under the Aes:Key configuration value.
        var parts = payroll.Destination.Split(':');
        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(host.Services.GetRequiredService<IConfiguration>()["Aes:Key"]!);
        Assert.Equal("2200123412341234", Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(parts[0]), Convert.FromBase64String(parts[1]))));
    }

    [Fact]
    public async Task Create_through_ECommPay_pays_to_the_customer_when_no_destination_is_given()
    {
        var publisherId = await PublisherWithBalance(10_000);

        // With an empty destination, ECommPay stores the customer id as the destination.
        var payroll = await Create(publisherId, 2_000, PayrollGateway.EcommPay, "");

        Assert.Equal("c-1", (await host.Db(db => db.Payrolls.SingleAsync(x => x.Id == payroll.Id))).Destination);
    }

    [Fact]
    public async Task Create_through_Qiwi_card_pan_claims_its_pending_widget_request()
    {
        var publisherId = await PublisherWithBalance(10_000, x =>
        {
            x["config"]!["publisherSettings"]!["payrollGateways"]![0]!["available"] = new JArray("QiwiCardPan");
            // QiwiCardPan is made the only available gateway, with minimum 100 and no commission,
            // so 2_000 passes the amount rules.
            x["executor"]!["gateways"]!["QiwiCardPan"] = JObject.Parse("""{ "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } }""");
        });
        // The widget link creates the pending request whose id the payroll must name.
        var link = await host.Send(new QiwiCardKZ.GetQiwiWidgetLink.Query("https://shop.local/back?x=1", []));

        // Without a pending id the request is refused. With it, the pending row is claimed, and a
        // second claim gives NotFoundException.
        await Assert.ThrowsAsync<NotValidException>(() => Create(publisherId, 2_000, PayrollGateway.QiwiCardPan, "card"));
        var payroll = await Create(publisherId, 2_000, PayrollGateway.QiwiCardPan, "card", pendingId: link.PendingPayrollId);

        var pending = await host.Db(db => db.QiwiCardPanPendingPayrolls.SingleAsync(x => x.Id == link.PendingPayrollId));
        Assert.Equal((payroll.Id, publisherId), (pending.PayrollId, pending.PublisherId));
        await Assert.ThrowsAsync<NotFoundException>(() => Create(publisherId, 2_000, PayrollGateway.QiwiCardPan, "card", pendingId: link.PendingPayrollId));
    }

    [Fact]
    public async Task CreateMobile_picks_the_first_gateway_whose_monthly_destination_limit_still_fits()
    {
        var publisherId = await PublisherWithBalance(10_000);
        // c-2 already has a paid 96_000 QiwiPhone payroll to the same number the mobile requests
        // use.
        var paid = TestHost.NewPayroll(publisherId, "c-2", 96_000, "9001234567", PayrollGateway.QiwiPhone);
        paid.CommitmentStatus = PayrollCommitmentStatus.Paid;
        await host.Store(paid);

        // 96_000 plus 4_000 still fits QiwiPhone for this number. Once that 4_000 is also marked
        // Paid, another 1_000 doesn't fit and goes to YaKassa, and 1_000_000 fits no gateway.
        var first = await CreateMobile(publisherId, 4_000);
        await host.Db(db => db.Payrolls.Where(x => x.Id == first.Id)
            .ExecuteUpdateAsync(x => x.SetProperty(p => p.CommitmentStatus, PayrollCommitmentStatus.Paid)));
        var second = await CreateMobile(publisherId, 1_000);

        // The mobile number 79001234567 is stored without its leading 7.
        Assert.Equal((PayrollGateway.QiwiPhone, "9001234567"), (first.Gateway, first.Destination));
        Assert.Equal(PayrollGateway.YaKassa, second.Gateway);
        Assert.Equal("limitReached", (await Failure(CreateMobile(publisherId, 1_000_000))).ErrorMessage);
    }

    [Fact]
    public async Task CreateMobile_validates_the_phone_and_amount()
    {
        var publisherId = await PublisherWithBalance(10_000);

        // Amount 0 and a phone containing a letter both fail, and both errors come back together.
        var errors = (await Assert.ThrowsAsync<ValidationException>(() => host.Run<IPayrollsManager>(m =>
            m.CreatePayrollAsync(new MobilePayrollCreationRequest("c-1", 0, "+7900123456a", publisherId), publisherId)))).Errors;

        // The messages are sorted, so the validator's order doesn't matter.
        Assert.Equal(["invalid", "mustBeNumber"], errors.Select(x => x.ErrorMessage).Order());
        Assert.Equal("9001234567", (await host.Run<IPayrollsManager, PayrollDto>(m =>
            m.CreatePayrollAsync(new MobilePayrollCreationRequest("c-1", 1_000, "+79001234567", publisherId), publisherId))).Destination);
    }

    /// <summary>
    /// Creates a publisher, optionally editing its configuration, and gives c-1 the given RUB
    /// balance.
    /// </summary>
    private async Task<Guid> PublisherWithBalance(long balance, Action<JObject> configure = null)
    {
        var publisherId = host.AddPublisher(configure);
        await host.Store(new DbCustomerBalance { PublisherId = publisherId, CustomerId = "c-1", Currency = "RUB", Value = balance });
        return publisherId;
    }

    /// <summary>
    /// Every request is made for customer c-1. pendingId is only needed for QiwiCardPan.
    /// </summary>
    private Task<PayrollDto> Create(Guid publisherId, long amount, PayrollGateway gateway, string destination, string currency = "RUB", int? pendingId = null) =>
        host.Send(new PayrollCreationRequest(publisherId)
        {
            CustomerId = "c-1", Currency = currency, Amount = amount, Destination = destination, Gateway = gateway,
            QiwiCardPanPendingPayrollId = pendingId
        });

    private Task<PayrollDto> CreateMobile(Guid publisherId, long amount) =>
        host.Run<IPayrollsManager, PayrollDto>(m => m.CreatePayrollAsync(new MobilePayrollCreationRequest("c-1", amount, "79001234567", publisherId), publisherId));

    /// <summary>
    /// Awaits the creation, requires a ValidationException and returns its first error.
    /// </summary>
    private static async Task<FluentValidation.Results.ValidationFailure> Failure(Task creation) =>
        (await Assert.ThrowsAsync<ValidationException>(() => creation)).Errors.First();

    /// <summary>
    /// Sums every balance row of c-1 under the publisher.
    /// </summary>
    private Task<long> Balance(Guid publisherId) =>
        host.Db(db => db.CustomerBalances.Where(x => x.PublisherId == publisherId && x.CustomerId == "c-1").SumAsync(x => x.Value));
}
