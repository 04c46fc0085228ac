/*
 * Registers the payroll module's services on one IServiceCollection. These are the Postgres
 * context, MediatR handlers, AutoMapper profiles, validators, managers, Redis locks, the RabbitMQ
 * consumers and forwardings, stub data and bound option sections. Connection strings come from the
 * Postgres, Redis and RabbitMq entries. Hosted services start one after another in the order they
 * are added, so SchemaCreator runs before any bus consumer's service starts.
 */
using Core.Locking;
using Core.RabbitMqTransport;
using Core.RedisStorage;
using Core.Serialization;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Internal;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Cryptographer.AES;
using PublisherBackend.PayrollManagement.ExcelExporter;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.PayrollManagement.Payrolls.GenerationStrategy;
using PublisherBackend.PayrollManagement.QiwiCardKZ;
using PublisherBackend.Storage;
using Services;
using StackExchange.Redis;
using BatchCreate = PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchCreate;
using BatchHandle = PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchHandle;
using CreatePayrollsForCustomer = PublisherBackend.PayrollManagement.Payrolls.CreatePayrollsForCustomer;
using GeneratePayrollsForPublisher = PublisherBackend.PayrollManagement.Payrolls.GeneratePayrollsForPublisher;

namespace PublisherBackend.PayrollManagement.Host;

/// <summary>
/// The one composition of the module, used by the host, the example and the tests alike.
/// </summary>
public static class PayrollManagementComposition
{
    public static IServiceCollection AddPayrollManagement(this IServiceCollection services, IConfiguration configuration)
    {
        // The connection string is read when the context options are built, not at registration.
        // UseSnakeCaseNamingConvention gives tables and columns snake_case names, and raw SQL
        // against this context must use those names.
        services.AddDbContext<PublisherBackendDbContext>(options => options
            .UseNpgsql(configuration.GetConnectionString("Postgres"))
            .UseSnakeCaseNamingConvention());
        // Must stay ahead of the bus consumer registrations, so the schema exists before a
        // consumer reads its first message.
        services.AddHostedService<SchemaCreator>();

        // Handlers come from three assemblies: the module's own, the storage assembly and the one
        // holding StubData.
        services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(
            typeof(AssemblyMarker).Assembly, typeof(PublisherBackendDbContext).Assembly, typeof(StubData).Assembly));
        // Profiles are scanned only in the module's assembly; the empty action adds no
        // configuration.
        services.AddAutoMapper(_ => { }, typeof(AssemblyMarker).Assembly);

        services.AddSingleton<IValidator<MobilePayrollCreationRequest>, MobilePayrollCreationRequest.Validator>();
        services.AddSingleton<IValidator<GetPayrollsPageRequest>, GetPayrollsPageRequestValidator>();
        services.AddSingleton<IValidator<BatchCreate.EventOut>, BatchCreate.EventOut.EventOutValidator>();
        // Three implementations share one interface. Injecting
        // IEnumerable<IPayrollAmountForGatewayValidator> yields all three in this order, while
        // injecting the interface alone yields only the last registered, the YaKassa validator.
        services.AddScoped<IPayrollAmountForGatewayValidator, QiwiPhonePayrollAmountForGatewayValidator>();
        services.AddScoped<IPayrollAmountForGatewayValidator, QiwiWalletPayrollAmountForGatewayValidator>();
        services.AddScoped<IPayrollAmountForGatewayValidator, YaKassaPayrollAmountForGatewayValidator>();

        services.AddScoped<IPayrollsManager, PayrollsManager>();
        services.AddScoped<ICustomerPhoneRetriever, CustomerPhoneRetriever>();
        services.AddScoped<ICustomerBalanceCalculator, CustomerBalanceCalculator>();
        services.AddScoped<IGenerationStrategyManager, GenerationStrategyManager>();
        services.AddScoped<IPayrollsExcelExporter, PayrollsExcelExporter>();
        // An open generic registration: each requested IJsonObjectConverter<T> is built as
        // JsonObjectConverter<T> and then shared.
        services.AddSingleton(typeof(IJsonObjectConverter<>), typeof(JsonObjectConverter<>));
        services.AddSingleton<ISystemClock, SystemClock>();

        // The factory connects on first resolution, not at registration, and
        // ConnectionMultiplexer.Connect blocks while it connects.
        services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(configuration.GetConnectionString("Redis")!));
        services.AddSingleton<IRedisDatabaseProvider, RedisDatabaseProvider>();
        // A missing Locks section falls back to a default LockOptions.
        services.AddSingleton(configuration.GetSection("Locks").Get<LockOptions>() ?? new LockOptions());
        services.AddSingleton<ILockManager, RedisLockManager>();

        services.AddRabbitMqBus(configuration.GetConnectionString("RabbitMq")!);
        // Each EventIn type gets a consumer, and each EventOut below is forwarded to the bus as
        // its paired EventIn. A step that emits an EventOut thus hands its work to the matching
        // consumer.
        services.AddBusConsumer<GeneratePayrollsForPublisher.EventIn, GeneratePayrollsForPublisher.EventHandler>();
        services.AddBusConsumer<CreatePayrollsForCustomer.EventIn, CreatePayrollsForCustomer.EventHandler>();
        services.AddBusConsumer<BatchCreate.EventIn, BatchCreate.EventHandler>();
        services.AddBusConsumer<BatchHandle.EventIn, BatchHandle.EventHandler>();
        services.AddBusForwarding<GeneratePayrollsForPublisher.EventOut, GeneratePayrollsForPublisher.EventIn>();
        services.AddBusForwarding<CreatePayrollsForCustomer.EventOut, CreatePayrollsForCustomer.EventIn>();
        services.AddBusForwarding<BatchCreate.EventOut, BatchCreate.EventIn>();
        services.AddBusForwarding<BatchHandle.EventOut, BatchHandle.EventIn>();
        // EventDelayed messages come back as CreatePayrollsForCustomer.EventIn after
        // Bus:RetryDelay; GetValue gives TimeSpan.Zero when that key is missing.
        services.AddBusDelay<CreatePayrollsForCustomer.EventDelayed, CreatePayrollsForCustomer.EventIn>(
            configuration.GetValue<TimeSpan>("Bus:RetryDelay"));

        // Path.Combine keeps an absolute Stubs:DataFile as it is and puts a relative one under the
        // base directory. It throws ArgumentNullException if the key is missing.
        var stubData = new StubDataOptions
        {
            DataFile = Path.Combine(AppContext.BaseDirectory, configuration["Stubs:DataFile"]!)
        };
        // StubData receives these options through DI, and one StubData instance serves the whole
        // application.
        services.AddSingleton(stubData);
        services.AddSingleton<StubData>();
        services.AddSingleton<IConfigHubClient, ConfigHubStandIn>();

        // Sections are bound when the options are first read; a missing section leaves every
        // property at its default.
        services.Configure<PayrollCommonOptions>(configuration.GetSection("PayrollCommon"));
        services.Configure<QiwiCardKzWidgetLinkOptions>(configuration.GetSection("QiwiCardKzWidgetLink"));
        services.Configure<AesOptions>(configuration.GetSection("Aes"));
        return services;
    }

    /// <summary>Creates the database schema from the model before anything else starts.</summary>
    private sealed class SchemaCreator(IServiceScopeFactory scopeFactory) : IHostedService
    {
        /// <summary>
        /// A hosted service is a singleton, so it opens its own scope to get the scoped context.
        /// EnsureCreatedAsync creates the database and its tables when none exist, and leaves a
        /// database that already has tables untouched, so later model changes do not reach it.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<PublisherBackendDbContext>().Database.EnsureCreatedAsync(cancellationToken);
        }

        /// <summary>
        /// Nothing to undo at stop; the created schema stays.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
