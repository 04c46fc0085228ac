/*
 * Runs the payroll module as a long-lived host with the command-line arguments and the shared
 * composition, until shutdown.
 */
using Microsoft.Extensions.Hosting;
using PublisherBackend.PayrollManagement.Host;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddPayrollManagement(builder.Configuration);
await builder.Build().RunAsync();
