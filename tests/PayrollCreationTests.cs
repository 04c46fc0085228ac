using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.Payroll.Create;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Tests;

[Collection(nameof(PayrollCollection))]
public class PayrollCreationTests(TestHost host)
{
    [Fact]
    public async Task Create_stores_the_payroll_debits_amount_plus_commission_and_auto_approves()
    {
        var publisherId = host.AddPublisher();
        await host.Store(new DbCustomerBalance { PublisherId = publisherId, CustomerId = "c-1", Currency = "RUB", Value = 10_000 });

        var payroll = await host.Send(new PayrollCreationRequest(publisherId)
        {
            PublisherId = publisherId, CustomerId = "c-1", Currency = "RUB", Amount = 5_000, Destination = "4100-1", Gateway = PayrollGateway.YooMoney
        });

        Assert.Equal(PayrollPageItemStatus.Approved, payroll.Status);
        Assert.Equal(100, payroll.Commission);
        var balance = await host.Db(db => db.CustomerBalances.SingleAsync(x => x.PublisherId == publisherId));
        Assert.Equal(10_000 - 5_000 - 100, balance.Value);
    }
}
