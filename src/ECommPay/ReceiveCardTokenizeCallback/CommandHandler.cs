/*
 * Handles a card tokenization callback for a publisher. It loads the publisher's executor config
 * and checks the body's signature with that config's secret key. It then requires the token and
 * customer.id fields and stores the token under the key from ActiveCardTokenKeyFactory. A failed
 * check throws NotValidException before anything is written.
 */
using MediatR;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using PublisherBackend.ECommPay;
using System.Threading;
using System.Threading.Tasks;
using Core.Exceptions;
using Core.RedisStorage;

namespace PublisherBackend.PayrollManagement.ECommPay.ReceiveCardTokenizeCallback;

public sealed class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IDatabase _database;
    private readonly IMediator _mediator;

    public CommandHandler(IRedisDatabaseProvider databaseProvider, IMediator mediator)
    {
        _mediator = mediator;
        _database = databaseProvider.GetDatabase(-1);
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // The secret key comes from the per-publisher executor config, so each publisher's
        // callbacks are verified with that publisher's own key.
        var config = await _mediator.Send(
            new PayrollExecutor.Contracts.ECommPay.GetExecutorConfig.Query(request.PublisherId));

        var verifier = new SignatureProcessor(config.SecretKey);

        if (!request.Body.ContainsKey("signature"))
        {
            throw new NotValidException("missingSignature");
        }

        // The signature is checked before any field is read, so a body failing verification is
        // rejected even when token or customer is also absent.
        if (!verifier.Verify(request.Body))
        {
            throw new NotValidException("invalidSignature");
        }

        if (!request.Body.ContainsKey("token"))
        {
            throw new NotValidException(new ValidationFailure("token", "missing"));
        }

        if (!request.Body.ContainsKey("customer"))
        {
            throw new NotValidException(new ValidationFailure("customer", "missing"));
        }

        var customer = request.Body.Property("customer")!.Value.ToObject<JObject>()!;

        if (!customer.ContainsKey("id"))
        {
            throw new NotValidException(new ValidationFailure("customer.id", "missing"));
        }

        var cardToken = request.Body.Value<string?>("token");
        var customerId = customer.Value<string?>("id");

        var key = ActiveCardTokenKeyFactory.Get(request.PublisherId, customerId!);

        // A Redis SET replaces any earlier token stored for the same publisher and customer, and
        // no expiry is passed.
        await _database.StringSetAsync(key, cardToken);
    }
}
