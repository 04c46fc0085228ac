// Does the API's part once, through the host's composition: gives the demo customer of host/stubdata.json a
// balance, creates a payroll for it, then lists the publisher's payrolls and the customer's creation status.
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement;
using PublisherBackend.PayrollManagement.Host;
using PublisherBackend.PayrollManagement.Payroll.Create;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

var publisherId = Guid.Parse("11111111-1111-1111-1111-111111111111");
const string customerId = "customer-1";

// ContentRootPath points at the binaries' folder, so configuration files are found there whatever
// the working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddPayrollManagement(builder.Configuration);
using var host = builder.Build();
// Starting the host runs its hosted services, among them the schema creator from
// AddPayrollManagement, so the tables exist before the first scope below.
await host.StartAsync();

// Each step gets its own scope and so a fresh scoped context; the balance is saved before the
// payroll request reads it.
await using (var scope = host.Services.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>();
    // FindAsync takes the key values in the order of the entity's composite key.
    var balance = await db.CustomerBalances.FindAsync(publisherId, customerId, "RUB");
    // A missing balance is added, and the value is set either way, so each run resets it to 20_000
    // rather than adding to it.
    if (balance is null) db.CustomerBalances.Add(balance = new DbCustomerBalance { PublisherId = publisherId, CustomerId = customerId, Currency = "RUB" });
    balance.Value = 20_000;
    await db.SaveChangesAsync();
}

await using (var scope = host.Services.CreateAsyncScope())
{
    // MediatR hands the request to the handler registered for PayrollCreationRequest and returns
    // the created payroll.
    var payroll = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new PayrollCreationRequest(publisherId)
    {
        PublisherId = publisherId, CustomerId = customerId, Currency = "RUB", Amount = 5_000, Destination = "4100117000000001", Gateway = PayrollGateway.YooMoney
    });
    Console.WriteLine($"Created payroll {payroll.Id}: {payroll.Amount} + {payroll.Commission} {payroll.Currency} to {payroll.Destination}, {payroll.Status}");
}

await using (var scope = host.Services.CreateAsyncScope())
{
    // Only PageCount is set; the other paging fields keep their defaults.
    var page = await scope.ServiceProvider.GetRequiredService<IPayrollsManager>().Get(new GetPayrollsPageRequest { PageCount = 5 }, publisherId);
    Console.WriteLine($"Latest payrolls of the publisher ({page.Items.Count}):");
    foreach (var item in page.Items)
        Console.WriteLine($"  {item.CreatedAt:u} {item.CustomerId} {item.Amount} {item.Currency} {item.Gateway} {item.Status}");

    var status = await scope.ServiceProvider.GetRequiredService<IMediator>()
        .Send(new PublisherBackend.PayrollManagement.PayrollCreationStatus.Get.Query(publisherId, customerId));
    // StringEnumConverter writes each gateway Type as its name, not its number.
    Console.WriteLine("Creation status: " + JsonConvert.SerializeObject(status.Gateways.Select(x => new { x.Type, x.IsDefault, x.Rules.Balance, x.Rules.Limits.MinimumAmount }), new StringEnumConverter()));
}

// Stops the hosted services before the using declaration disposes the host.
await host.StopAsync();
