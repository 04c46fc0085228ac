/*
 * Tests the queries behind a customer's payout screen. They cover gateway rules and the global
 * payout switch, email and phone verification status, action verification and minimum cashback
 * thresholds. They also cover period sums of payrolls, gateways already in use, fast-payment banks
 * and default gateway settings. Each test creates its own publisher through TestHost.AddPublisher,
 * whose callback edits the publisher's JSON configuration first. It then seeds rows with Store or
 * keys in Redis and sends the query through host.Send. Assertions look only at rows tied to the
 * test's own publisher id, so tests sharing the collection's host don't disturb each other.
 */
using Core.Exceptions;
using Newtonsoft.Json.Linq;
using PublisherBackend.Extensions;
using PublisherBackend.Model.Enums;
using PublisherBackend.PhoneVerification.Contracts;
using PublisherBackend.Storage.Models;
using ActionVerification = PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.CheckIfCommunicationIsVerifiedForAction;
using CommunicationsStatus = PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCommunicationsVerificationsStatus;
using CreationStatus = PublisherBackend.PayrollManagement.PayrollCreationStatus.Get;
using MinimumCashback = PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

namespace PublisherBackend.PayrollManagement.Tests;

/// <summary>What a customer must meet to create a payout.</summary>
[Collection(nameof(PayrollCollection))]
public class CreationStatusTests(TestHost host)
{
    [Fact]
    public async Task Get_lists_each_configured_gateway_with_its_rules()
    {
        // The YooMoney monthly cap is raised to 30_000, and c-1 gets a Verified SolarStaff
        // account, so the SolarStaff gateway has a satisfied account requirement to report.
        var publisherId = host.AddPublisher(x =>
        {
            x["executor"]!["gateways"]!["YooMoney"]!["limits"]!["maximumMonthlyAmount"] = 30_000;
            x["solarStaff"] = JObject.Parse("""{ "c-1": { "workerId": 1, "freelancerId": 2, "status": "Verified" } }""");
        });
        // The balance is 8_000 RUB. One payroll of 1_500 is created now and one of 700 four hours
        // before the first day of the current month, so only the 1_500 belongs to this month.
        await host.Store(new DbCustomerBalance { PublisherId = publisherId, CustomerId = "c-1", Currency = "RUB", Value = 8_000 },
            TestHost.NewPayroll(publisherId, "c-1", 1_500),
            TestHost.NewPayroll(publisherId, "c-1", 700, createdAt: DateTime.UtcNow.FirstDayOfMonth().AddHours(-4)));

        // The query runs under the Asia/Tokyo zone, and MonthlyAmount below is still 1_500, so the
        // 700 payroll stays out of this month's sum in that zone too.
        var status = await TestHost.InTimeZone("Asia/Tokyo", () => host.Send(new CreationStatus.Query(publisherId, "c-1")));

        Assert.True(status.GlobalRules.IsPayrollAllowed);
        Assert.Null(status.GlobalRules.CustomerPhoneRequired);
        // The default configuration yields eight gateways. YooMoney is the default, with the 8_000
        // balance, minimum 1_000 and a 2 percent commission.
        Assert.Equal(8, status.Gateways.Count);
        var yooMoney = status.Gateways.Single(x => x.Type == PayrollGateway.YooMoney);
        Assert.True(yooMoney.IsDefault);
        Assert.Equal((8_000L, 1_500L, 1_000L, 2m), (yooMoney.Rules.Balance, yooMoney.Rules.MonthlyAmount, yooMoney.Rules.Limits.MinimumAmount, yooMoney.Rules.Commission.Percent));
        // Gateway settings and requirements are read as JSON with lower-case keys, such as
        // accountid here and accountstatus and issatisfied below.
        Assert.Equal("4100-test", yooMoney.Settings!.Value<string>("accountid"));
        var solarStaff = status.Gateways.Single(x => x.Type == PayrollGateway.SolarStaff);
        Assert.True(solarStaff.Rules.AdditionalRequirements!["accountstatus"]!.Value<bool>("issatisfied"));
    }

    [Fact]
    public async Task Get_lists_SolarStaff_unmet_for_a_customer_SolarStaff_does_not_know()
    {
        // A default publisher has no SolarStaff entry for c-1. The SolarStaff gateway is still
        // listed, but its accountstatus holds a null status and is not satisfied.
        var status = await host.Send(new CreationStatus.Query(host.AddPublisher(), "c-1"));

        Assert.Equal(8, status.Gateways.Count);
        var accountStatus = status.Gateways.Single(x => x.Type == PayrollGateway.SolarStaff).Rules.AdditionalRequirements!["accountstatus"]!;
        Assert.Equal(JTokenType.Null, accountStatus["status"]!.Type);
        Assert.False(accountStatus.Value<bool>("issatisfied"));
    }

    [Fact]
    public async Task Get_turns_payrolls_off_for_a_red_customer_and_lists_no_gateways_when_none_are_configured()
    {
        // Removing payrollGateways leaves no configured gateway, so the list is empty. The red
        // fraud report separately turns IsPayrollAllowed off.
        var publisherId = host.AddPublisher(x => ((JObject)x["config"]!["publisherSettings"]!).Remove("payrollGateways"));
        await host.Store(TestHost.NewReport(publisherId, "c-1", "red"));

        var status = await host.Send(new CreationStatus.Query(publisherId, "c-1"));

        Assert.False(status.GlobalRules.IsPayrollAllowed);
        Assert.Empty(status.Gateways);
    }

    [Fact]
    public async Task CommunicationsStatus_reads_confirmed_communications_then_the_registration()
    {
        var publisherId = host.AddPublisher(x =>
        {
            // Phone verification is in use and email verification is required. c-1 has only a
            // confirmed EmailVerification communication, and c-2 and c-3 have only registrations.
            x["config"]!["payrollManagement"]!["customerPermissions"] = JObject.Parse("""{ "usePhoneVerification": true, "isEmailVerificationRequired": true }""");
            x["communications"] = JObject.Parse("""{ "c-1": [ "EmailVerification" ] }""");
        });
        // c-2's registration has the email flag and a full phone, code 7 plus number. c-3's has a
        // number without a code and no email flag, and both of its requirements stay unmet.
        await host.Store(
            new DbCustomerRegistration { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = "c-2", IsEmailVerified = true, PhoneCode = "7", PhoneNumber = "9001112233" },
            new DbCustomerRegistration { Id = Guid.NewGuid(), PublisherId = publisherId, CustomerId = "c-3", PhoneNumber = "9001112233" });

        var confirmed = await host.Send(new CommunicationsStatus.Query(publisherId, "c-1"));
        var registered = await host.Send(new CommunicationsStatus.Query(publisherId, "c-2"));
        var partial = await host.Send(new CommunicationsStatus.Query(publisherId, "c-3"));

        // The confirmed communication satisfies email only, since c-1 has no phone anywhere.
        Assert.Equal((true, false), (confirmed.Email.IsSatisfied, confirmed.Phone.IsSatisfied));
        Assert.Equal((true, true), (registered.Email.IsSatisfied, registered.Phone.IsSatisfied));
        Assert.Equal((false, false), (partial.Email.IsSatisfied, partial.Phone.IsSatisfied));
    }

    [Fact]
    public async Task ActionVerification_is_satisfied_by_the_customers_email_verification_flag()
    {
        // Only this publisher turns needActionVerificationForCommunication on. The default
        // publisher queried last leaves it off.
        var publisherId = host.AddPublisher(x => x["config"]!["payrollManagement"]!["customerPermissions"]!["needActionVerificationForCommunication"] = true);
        // The email channel key is set in Redis for c-1 alone, so c-2 is required to verify but is
        // unsatisfied.
        await host.Redis.StringSetAsync(VerificationCacheKeys.Channel(publisherId, "c-1", CustomerCommunicationType.Email), "1");

        var verified = await host.Send(new ActionVerification.Query(publisherId, "c-1"));
        var unverified = await host.Send(new ActionVerification.Query(publisherId, "c-2"));
        var notRequired = await host.Send(new ActionVerification.Query(host.AddPublisher(), "c-2"));

        Assert.Equal((true, true), (verified.IsVerificationRequired, verified.IsSatisfied));
        Assert.Equal((true, false), (unverified.IsVerificationRequired, unverified.IsSatisfied));
        // When verification isn't required, IsSatisfied is null rather than true or false.
        Assert.Equal((false, null), (notRequired.IsVerificationRequired, notRequired.IsSatisfied));
    }

    [Fact]
    public async Task MinimumCashback_measures_first_then_subsequent_minimums_from_the_last_payroll()
    {
        var publisherId = host.AddPublisher(x =>
        {
            // The minimums are 1_000 before the first payroll, 500 after it and 2_000 of accepted
            // campaign receipts. Cashback is 800 from ten days ago and 300 dated a day ahead.
            var settings = x["config"]!["publisherSettings"]!;
            settings["minimumFirstCashbackAmount"] = 1_000;
            settings["minimumSubsequentCashbackAmount"] = 500;
            settings["minimumCampaignsReceiptsAmount"] = 2_000;
            x["receipts"] = JObject.Parse($$"""
                { "cashback": [ { "customerId": "c-1", "currency": "RUB", "amount": 800, "createdAt": "{{DateTime.UtcNow.AddDays(-10):O}}" },
                                { "customerId": "c-1", "currency": "RUB", "amount": 300, "createdAt": "{{DateTime.UtcNow.AddDays(1):O}}" } ],
                  "campaignReceipts": [ { "customerId": "c-1", "amount": 2500, "accepted": true }, { "customerId": "c-1", "amount": 900, "accepted": false } ] }
                """);
        });

        // With no payroll yet, the first minimum applies. 800 + 300 = 1_100 reaches 1_000, and the
        // campaign total is 2_500 because the 900 receipt isn't accepted.
        var first = await host.Send(new MinimumCashback.Query(publisherId, "c-1"));
        // A payroll from a day ago starts the next measuring period. Only the 300 cashback dated
        // after it counts toward the 500 subsequent minimum, which stays unmet.
        await host.Store(TestHost.NewPayroll(publisherId, "c-1", createdAt: DateTime.UtcNow.AddDays(-1)));
        var subsequent = await host.Send(new MinimumCashback.Query(publisherId, "c-1"));
        // The same customer asked about USD is satisfied, although the RUB check just failed.
        var otherCurrency = await host.Send(new MinimumCashback.Query(publisherId, "c-1", "USD"));

        // Before any payroll only the first minimum is reported. After one, only the subsequent
        // minimum is reported.
        Assert.Equal((1_100L, true), (first.MinimumFirstCashbackAmount!.Accumulated, first.IsSatisfied()));
        Assert.Null(first.MinimumSubsequentCashbackAmount);
        Assert.Equal(2_500, first.MinimumCampaignsReceiptsAmount!.Accepted);
        Assert.Equal((300L, false), (subsequent.MinimumSubsequentCashbackAmount!.Accumulated, subsequent.IsSatisfied()));
        Assert.Null(subsequent.MinimumFirstCashbackAmount);
        Assert.True(otherCurrency.IsSatisfied());
    }

    [Fact]
    public async Task MinimumCashback_does_not_apply_to_a_customer_with_a_green_report()
    {
        // minimumCashbackAmount is 1_000 and there are no receipts at all. c-1, with a green
        // report, is exempt and gets no MinimumCashbackAmount entry, while c-2 without a report
        // falls short.
        var publisherId = host.AddPublisher(x => x["config"]!["publisherSettings"]!["minimumCashbackAmount"] = 1_000);
        await host.Store(TestHost.NewReport(publisherId, "c-1", "green"));

        var result = await host.Send(new MinimumCashback.Query(publisherId, "c-1"));

        Assert.True(result.IsSatisfied());
        Assert.Null(result.MinimumCashbackAmount);
        Assert.False((await host.Send(new MinimumCashback.Query(publisherId, "c-2"))).IsSatisfied());
    }

    [Fact]
    public async Task CustomerAmountForPeriod_sums_the_customers_payrolls_except_declined_ones()
    {
        var publisherId = host.AddPublisher();
        // c-1 has a plain 100, a QiwiWallet 200 with commission 50, a Disapproved 400 and an 800
        // from 40 days ago. c-2 has 1_600.
        var declined = TestHost.NewPayroll(publisherId, "c-1", 400);
        declined.CheckStatus = PayrollCheckStatus.Disapproved;
        var qiwi = TestHost.NewPayroll(publisherId, "c-1", 200, gateway: PayrollGateway.QiwiWallet);
        qiwi.Commission = 50;
        var old = TestHost.NewPayroll(publisherId, "c-1", 800, createdAt: DateTime.UtcNow.AddDays(-40));
        await host.Store(TestHost.NewPayroll(publisherId, "c-1", 100), qiwi, declined, old, TestHost.NewPayroll(publisherId, "c-2", 1_600));
        var from = DateTime.UtcNow.AddDays(-30);

        // Over the last 30 days with no gateway filter the sum is 100 + 200 = 300. The declined
        // payroll, the old one and c-2's are left out.
        Assert.Equal(300, await host.Send(new Payrolls.GetCustomerAmountForPeriod.Query(publisherId, "c-1", from, DateTime.UtcNow, null)));
        // Limited to QiwiWallet with the last argument true, the result is 250, which is the qiwi
        // payroll's 200 plus its 50 commission.
        Assert.Equal(250, await host.Send(new Payrolls.GetCustomerAmountForPeriod.Query(publisherId, "c-1", from, DateTime.UtcNow, PayrollGateway.QiwiWallet, true)));
    }

    [Fact]
    public async Task ExistingGateways_lists_each_gateway_the_publishers_payrolls_use()
    {
        var publisherId = host.AddPublisher();
        // NewPayroll without a gateway uses YooMoney. It is listed once although two payrolls use
        // it, and the Mts payroll belongs to another publisher.
        await host.Store(TestHost.NewPayroll(publisherId, "c-1"), TestHost.NewPayroll(publisherId, "c-2"),
            TestHost.NewPayroll(publisherId, "c-1", gateway: PayrollGateway.QiwiWallet), TestHost.NewPayroll(Guid.NewGuid(), "c-1", gateway: PayrollGateway.Mts));

        var gateways = await host.Send(new GetExistingGateways.Query(publisherId));

        // Order() sorts the result, so the query's own ordering isn't part of the check.
        Assert.Equal([PayrollGateway.QiwiWallet, PayrollGateway.YooMoney], gateways.Order());
    }

    [Fact]
    public async Task FastPaymentSystemBanks_come_from_YooMoney_else_Tinkoff_else_none()
    {
        var yooMoney = host.AddPublisher();
        // The first publisher keeps the default YooMoney offer. The other two replace the first
        // gateway group's available list with TinkoffSbp or QiwiWallet only.
        var tinkoff = host.AddPublisher(x => x["config"]!["publisherSettings"]!["payrollGateways"]![0]!["available"] = new JArray("TinkoffSbp"));
        var neither = host.AddPublisher(x => x["config"]!["publisherSettings"]!["payrollGateways"]![0]!["available"] = new JArray("QiwiWallet"));

        // The two bank lists differ, which shows which gateway supplied them. A publisher offering
        // neither gets NotFoundException.
        Assert.Equal(new GetFastPaymentSystemBanks.ResultElement("b-1", "Bank one"), Assert.Single(await host.Send(new GetFastPaymentSystemBanks.Query(yooMoney))));
        Assert.Equal(new GetFastPaymentSystemBanks.ResultElement("m-1", "Банк один"), Assert.Single(await host.Send(new GetFastPaymentSystemBanks.Query(tinkoff))));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new GetFastPaymentSystemBanks.Query(neither)));
    }

    [Fact]
    public async Task DefaultGatewaySettings_are_those_of_the_currencys_default_gateway()
    {
        // A USD group offering only QiwiWallet is added beside the existing groups.
        var publisherId = host.AddPublisher(x => ((JArray)x["config"]!["publisherSettings"]!["payrollGateways"]!).Add(
            JObject.Parse("""{ "currency": "USD", "available": [ "QiwiWallet" ] }""")));

        // Lower-case rub still finds the RUB group, whose default is YooMoney with minimum 1_000.
        // USD throws NotSupportedException.
        var settings = await host.Send(new GetDefaultGatewayConfigurationSettings.Query(publisherId, "rub"));

        Assert.Equal((PayrollGateway.YooMoney, 1_000L), (settings.Gateway, settings.Settings.Limits.MinimumAmount));
        await Assert.ThrowsAsync<NotSupportedException>(() => host.Send(new GetDefaultGatewayConfigurationSettings.Query(publisherId, "USD")));
    }
}
