/*
 * Starts the payroll management host once for the whole test collection, on a uniquely named
 * PostgreSQL database and a temporary JSON publisher data file, and gives tests ways to reach it.
 * Tests add publishers to the data file, build rows with NewPayroll and NewReport, and save them
 * with Store. They call services through Run, Send or Db, each in a DI scope of its own.
 * TakeMessages reads the RabbitMQ queue of a message type, and Eventually and InTimeZone help with
 * asynchronous and time-zone-dependent checks. Disposal stops the host, drops the database and
 * removes the file.
 */
using System.Text;
using Core.Antifraud;
using Core.RabbitMqTransport;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.Host;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using StackExchange.Redis;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PublisherBackend.PayrollManagement.Tests;

/// <summary>
/// Every class marked with this collection shares one TestHost instance, and the assembly attribute
/// above turns off parallel runs, so tests run one after another on it.
/// </summary>
[CollectionDefinition(nameof(PayrollCollection))]
public class PayrollCollection : ICollectionFixture<TestHost>;

/// <summary>
/// The host's composition on a fresh database of its own, with its consumers running and a stand-in data
/// file that each test adds its publisher to.
/// </summary>
public sealed class TestHost : IAsyncLifetime
{
    /// <summary>
    /// A new file name per host under the temp directory, so separate runs do not overwrite each
    /// other's data.
    /// </summary>
    private readonly string _dataFile = Path.Combine(Path.GetTempPath(), $"payroll-stubdata-{Guid.NewGuid():N}.json");
    /// <summary>
    /// In-memory copy of the whole data file; every change is made here first and then written out
    /// in full by SaveData.
    /// </summary>
    private readonly JObject _data = new() { ["publishers"] = new JObject() };
    private IHost _host;

    public async Task InitializeAsync()
    {
        // Written before the host is built, so the file named in Stubs:DataFile already exists
        // when the host starts.
        SaveData();
        // The content root is the test output directory, so configuration files are looked up
        // there.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        // Keeps the server and credentials of the configured connection string but swaps in a
        // database name unique to this host; DisposeAsync drops that database.
        var database = new NpgsqlConnectionStringBuilder(builder.Configuration.GetConnectionString("Postgres"))
        {
            Database = $"payroll_test_{Guid.NewGuid():N}"
        };
        // Added last, so these values win over the same keys from earlier configuration sources.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:Postgres"] = database.ConnectionString,
            ["Stubs:DataFile"] = _dataFile,
            ["Bus:RetryDelay"] = "00:00:01"
        });
        builder.Services.AddPayrollManagement(builder.Configuration);
        _host = builder.Build();
        // Starting runs the host's hosted services, so message consumers are active before any
        // test.
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is stopped before the database is dropped, so no running consumer is still
        // using it.
        await _host.StopAsync();
        await Db(db => db.Database.EnsureDeletedAsync());
        _host.Dispose();
        File.Delete(_dataFile);
    }

    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// A Redis database handle from the host's own connection multiplexer.
    /// </summary>
    public IDatabase Redis => Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();

    /// <summary>Adds a publisher to the stand-in data: the defaults below, changed by configure.</summary>
    public Guid AddPublisher(Action<JObject> configure = null)
    {
        var publisherId = Guid.NewGuid();
        // The default section is parsed anew for each publisher, so one test's changes never reach
        // another publisher's section.
        var section = JObject.Parse(DefaultPublisher);
        configure?.Invoke(section);
        ((JObject)_data["publishers"])[publisherId.ToString()] = section;
        // Rewrites the whole file with the new publisher included.
        SaveData();
        return publisherId;
    }

    public void ChangePublisher(Guid publisherId, Action<JObject> change)
    {
        // Edits the stored section in place and rewrites the file; the id must come from
        // AddPublisher.
        change((JObject)_data["publishers"]![publisherId.ToString()]);
        SaveData();
    }

    /// <summary>
    /// Sends through MediatR inside a new scope, so handlers resolve scoped services as they would
    /// in a request.
    /// </summary>
    public Task<T> Send<T>(IRequest<T> request) => Run<IMediator, T>(mediator => mediator.Send(request));

    public Task Send(IRequest request) => Run<IMediator>(mediator => mediator.Send(request));

    public Task Publish(INotification notification) => Run<IMediator>(mediator => mediator.Publish(notification));

    /// <summary>Runs the call in a DI scope of its own, as a request of the API would.</summary>
    public async Task<T> Run<TService, T>(Func<TService, Task<T>> call)
    {
        // The scope is disposed only after the awaited call completes, so scoped services live
        // exactly as long as the call.
        await using var scope = Services.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Reuses the generic Run by returning a dummy true.
    /// </summary>
    public Task Run<TService>(Func<TService, Task> call) => Run<TService, bool>(async x =>
    {
        await call(x);
        return true;
    });

    /// <summary>
    /// Both Db overloads resolve PublisherBackendDbContext from a new scope through Run.
    /// </summary>
    public Task<T> Db<T>(Func<PublisherBackendDbContext, Task<T>> call) => Run(call);

    public Task Db(Func<PublisherBackendDbContext, Task> call) => Run(call);

    /// <summary>Adds the rows and saves them.</summary>
    public Task Store(params object[] rows) => Db(db =>
    {
        // Rows of different entity types can be mixed, and all of them are saved by one
        // SaveChangesAsync.
        db.AddRange(rows);
        return db.SaveChangesAsync();
    });

    /// <summary>Takes every message now on T's queue.</summary>
    public List<T> TakeMessages<T>()
    {
        using var channel = Services.GetRequiredService<RabbitMqConnection>().CreateChannel();
        // Declaring first makes the queue exist even if nothing was ever sent to it, so BasicGet
        // finds it; the queue is chosen by the message type.
        var queue = Services.GetRequiredService<BusSender>().DeclareQueue(channel, typeof(T));
        var messages = new List<T>();
        // BasicGet returns null once the queue is empty, which ends the loop; autoAck removes each
        // message as it is read, so a later call never sees it again.
        while (channel.BasicGet(queue, autoAck: true) is { } message)
        {
            // Each body is UTF-8 JSON, deserialised into T with Newtonsoft.Json.
            messages.Add(JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(message.Body.Span)));
        }

        return messages;
    }

    /// <summary>Waits until the condition holds, for at most the timeout.</summary>
    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 20)
    {
        // The deadline is checked only after a false result, so a condition that already holds
        // returns at once. Otherwise it polls every 200 ms and fails after the given seconds, 20
        // by default.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < until, "The condition did not come true in time.");
            await Task.Delay(200);
        }
    }

    /// <summary>Runs the call with the process's local time zone set to the given one, as on a server outside UTC.</summary>
    public static async Task<T> InTimeZone<T>(string timeZone, Func<Task<T>> call)
    {
        var previous = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", timeZone);
        // Drops cached zone data so that TimeZoneInfo.Local is resolved again from the new TZ.
        TimeZoneInfo.ClearCachedData();
        try
        {
            return await call();
        }
        finally
        {
            // Restored in finally even when the call throws; a previous value of null removes the
            // variable again.
            Environment.SetEnvironmentVariable("TZ", previous);
            TimeZoneInfo.ClearCachedData();
        }
    }

    /// <summary>
    /// Builds an unsaved row in RUB for 1,000 by default, with destination d- plus the customer id
    /// and the default gateway; CreatedAt and UpdatedAt both take createdAt or the current time.
    /// </summary>
    public static DbPayroll NewPayroll(Guid publisherId, string customerId, long amount = 1_000, string destination = null,
        PayrollGateway gateway = PayrollGateway.YooMoney, DateTime? createdAt = null) => new()
    {
        Id = Guid.NewGuid(),
        PublisherId = publisherId,
        CustomerId = customerId,
        Currency = "RUB",
        Amount = amount,
        Destination = destination ?? "d-" + customerId,
        Gateway = gateway,
        CreatedAt = createdAt ?? DateTime.UtcNow,
        UpdatedAt = createdAt ?? DateTime.UtcNow
    };

    /// <summary>
    /// ReferenceId stays Guid.Empty when no payroll is given, and CreatedAt is the current time, so
    /// reports built later are newer.
    /// </summary>
    public static DbFraudReport NewReport(Guid publisherId, string value, string level, Guid payrollId = default,
        FraudReportEntityType type = FraudReportEntityType.Customer) => new()
    {
        Id = Guid.NewGuid(), PublisherId = publisherId, Type = type, Value = value, Level = level, ReferenceId = payrollId, CreatedAt = DateTime.UtcNow
    };

    /// <summary>
    /// JObject.ToString writes indented JSON of the whole publishers map.
    /// </summary>
    private void SaveData() => File.WriteAllText(_dataFile, _data.ToString());

    /// <summary>
    /// The publisher section every test starts from. It holds one currency entry whose default
    /// gateway and available list GetAvailableGateways reports, the commitment switch that one test
    /// turns off through ChangePublisher, and the executor account id read back with the gateways.
    /// </summary>
    private const string DefaultPublisher = """
        {
          "config": {
            "publisherName": "Test publisher",
            "publisherSettings": {
              "payrollGateways": [
                { "currency": "RUB", "defaultGateway": "YooMoney",
                  "available": [ "YooMoney", "QiwiWallet", "QiwiPhone", "YaKassa", "SolarStaff", "QiwiTerminal", "RussianPostTransfer", "EcommPay" ] }
              ],
              "workMode": "Strategy3",
              "isModerated": false,
              "maximumPayrollWithdrawalAmount": 100000,
              "isEnableCommitmentStatusChange": true,
              "minimumCashbackCurrency": "RUB"
            },
            "payrollManagement": {
              "customerPermissions": { "usePhoneVerification": false, "isEmailVerificationRequired": false, "needActionVerificationForCommunication": false },
              "payrollsAsyncStatusChangeOptions": { "batchSize": 2 }
            }
          },
          "executor": {
            "gateways": {
              "YooMoney": { "limits": { "minimumAmount": 1000, "maximumOnetimeAmount": 50000 }, "commission": { "percent": 2, "fixed": 0 } },
              "QiwiWallet": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 50 } },
              "QiwiPhone": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } },
              "YaKassa": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } },
              "SolarStaff": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } },
              "QiwiTerminal": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } },
              "RussianPostTransfer": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } },
              "EcommPay": { "limits": { "minimumAmount": 100 }, "commission": { "percent": 0, "fixed": 0 } }
            },
            "eCommPay": { "projectId": 77, "secretKey": "test-secret" },
            "yooMoney": { "accountId": "4100-test", "banks": [ { "bankId": "b-1", "name": "Bank one" } ] },
            "tinkoffSbp": { "members": [ { "memberId": "m-1", "memberNameRus": "Банк один" } ] }
          }
        }
        """;
}
