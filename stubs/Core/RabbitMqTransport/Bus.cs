// Replacement of the maker's Core.RabbitMqTransport (not available here): a message bus over RabbitMQ.Client.
// Each message type has a durable queue named after the type; bodies are JSON (Newtonsoft).
using System.Text;
using FluentValidation;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Core.RabbitMqTransport;

public enum BusConsumingResult
{
    /// <summary>The message is acknowledged.</summary>
    Success,
    Ack = Success,
    /// <summary>The message is dropped.</summary>
    Reject
}

public interface IBusPublisher<T>
{
    Task Publish(T message, IDictionary<string, object>? headers = null, CancellationToken ct = default);

    Task Publish(IReadOnlyCollection<T> messages, CancellationToken ct = default);
}

public interface IBusConsumer<T>
{
    Task<BusConsumingResult> Consume(T notification);
}

/// <summary>
/// Queue of each message type. A delayed type's messages expire after the delay and its queue then hands them to
/// its target's queue; the delay is set on each message, so a changed delay needs no new queue.
/// </summary>
public sealed class BusRoutes
{
    private readonly Dictionary<Type, (Type Target, TimeSpan Delay)> _delays = new();

    public static string QueueOf(Type messageType) => messageType.FullName!;

    public IDictionary<string, object>? ArgumentsOf(Type messageType) =>
        _delays.TryGetValue(messageType, out var delay)
            ? new Dictionary<string, object>
            {
                ["x-dead-letter-exchange"] = string.Empty,
                ["x-dead-letter-routing-key"] = QueueOf(delay.Target)
            }
            : null;

    /// <summary>The message TTL in milliseconds, for a delayed type.</summary>
    public string? ExpirationOf(Type messageType) =>
        _delays.TryGetValue(messageType, out var delay) ? ((long)delay.Delay.TotalMilliseconds).ToString() : null;

    public void Delay(Type delayedType, Type targetType, TimeSpan delay) => _delays[delayedType] = (targetType, delay);
}

public sealed class RabbitMqConnection(string connectionString) : IDisposable
{
    private readonly Lazy<IConnection> _connection = new(() =>
        new ConnectionFactory { Uri = new Uri(connectionString), DispatchConsumersAsync = true }.CreateConnection());

    public IModel CreateChannel() => _connection.Value.CreateModel();

    public void Dispose()
    {
        if (_connection.IsValueCreated) _connection.Value.Dispose();
    }
}

public sealed class BusSender(RabbitMqConnection connection, IOptions<BusRoutes> routes)
{
    public string DeclareQueue(IModel channel, Type messageType)
    {
        var queue = BusRoutes.QueueOf(messageType);
        channel.QueueDeclare(queue, durable: true, exclusive: false, autoDelete: false, routes.Value.ArgumentsOf(messageType));
        return queue;
    }

    public void Send<T>(Type queueType, IEnumerable<T> messages, IDictionary<string, object>? headers = null)
    {
        using var channel = connection.CreateChannel();
        var queue = DeclareQueue(channel, queueType);
        foreach (var message in messages)
        {
            var properties = channel.CreateBasicProperties();
            properties.Persistent = true;
            properties.ContentType = "application/json";
            properties.Headers = headers;
            properties.Expiration = routes.Value.ExpirationOf(queueType);
            channel.BasicPublish(string.Empty, queue, properties, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
        }
    }
}

public sealed class RabbitMqBusPublisher<T>(BusSender sender) : IBusPublisher<T>
{
    public Task Publish(T message, IDictionary<string, object>? headers = null, CancellationToken ct = default)
    {
        sender.Send(typeof(T), [message], headers);
        return Task.CompletedTask;
    }

    public Task Publish(IReadOnlyCollection<T> messages, CancellationToken ct = default)
    {
        sender.Send(typeof(T), messages);
        return Task.CompletedTask;
    }
}

/// <summary>Puts a notification published through MediatR onto the queue of TIn, once its registered validators pass.</summary>
public sealed class BusForwarder<TOut, TIn>(BusSender sender, IEnumerable<IValidator<TOut>> validators) : INotificationHandler<TOut>
    where TOut : INotification
{
    public async Task Handle(TOut notification, CancellationToken cancellationToken)
    {
        foreach (var validator in validators)
        {
            await validator.ValidateAndThrowAsync(notification, cancellationToken);
        }

        sender.Send(typeof(TIn), [notification]);
    }
}

/// <summary>Delivers each message of T's queue to IBusConsumer&lt;T&gt; in a DI scope of its own.</summary>
public sealed class BusConsumerService<T>(
    RabbitMqConnection connection,
    BusSender sender,
    IServiceScopeFactory scopeFactory,
    ILogger<BusConsumerService<T>> logger) : IHostedService
{
    private IModel? _channel;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _channel = connection.CreateChannel();
        _channel.BasicQos(0, 1, false);
        var queue = sender.DeclareQueue(_channel, typeof(T));
        var consumer = new AsyncEventingBasicConsumer(_channel);
        consumer.Received += async (_, delivery) =>
        {
            var result = BusConsumingResult.Reject;
            try
            {
                var message = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(delivery.Body.Span))!;
                await using var scope = scopeFactory.CreateAsyncScope();
                result = await scope.ServiceProvider.GetRequiredService<IBusConsumer<T>>().Consume(message);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Consuming a message of queue {Queue} failed; it is dropped.", queue);
            }

            if (result == BusConsumingResult.Reject)
                _channel.BasicReject(delivery.DeliveryTag, requeue: false);
            else
                _channel.BasicAck(delivery.DeliveryTag, multiple: false);
        };
        _channel.BasicConsume(queue, autoAck: false, consumer);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _channel?.Close();
        return Task.CompletedTask;
    }
}

public static class BusServiceCollectionExtensions
{
    public static IServiceCollection AddRabbitMqBus(this IServiceCollection services, string connectionString)
    {
        services.AddSingleton(new RabbitMqConnection(connectionString));
        services.AddSingleton<BusSender>();
        services.AddSingleton(typeof(IBusPublisher<>), typeof(RabbitMqBusPublisher<>));
        return services;
    }

    public static IServiceCollection AddBusConsumer<T, TConsumer>(this IServiceCollection services)
        where TConsumer : class, IBusConsumer<T>
    {
        services.AddScoped<IBusConsumer<T>, TConsumer>();
        return services.AddHostedService<BusConsumerService<T>>();
    }

    public static IServiceCollection AddBusForwarding<TOut, TIn>(this IServiceCollection services)
        where TOut : INotification =>
        services.AddTransient<INotificationHandler<TOut>, BusForwarder<TOut, TIn>>();

    public static IServiceCollection AddBusDelay<TDelayed, TTarget>(this IServiceCollection services, TimeSpan delay) =>
        services.Configure<BusRoutes>(routes => routes.Delay(typeof(TDelayed), typeof(TTarget), delay));
}
