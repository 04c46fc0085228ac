/*
 * Fetches a customer's active card token from Redis so that it can be read only once. The Redis
 * key is built by ActiveCardTokenKeyFactory from the publisher and customer ids, and an absent or
 * empty value raises NotFoundException.
 */
using Core.Exceptions;
using Core.RedisStorage;
using MediatR;
using StackExchange.Redis;

namespace PublisherBackend.PayrollManagement.ECommPay.GetActiveCardToken;

public sealed class QueryHandler : IRequestHandler<Query, Result>
{
    private readonly IDatabase _database;

    public QueryHandler(IRedisDatabaseProvider databaseProvider)
    {
        _database = databaseProvider.GetDatabase();
    }

    public async Task<Result> Handle(
        Query request,
        CancellationToken cancellationToken)
    {
        var storageKey = ActiveCardTokenKeyFactory.Get(request.PublisherId, request.CustomerId);
        // Read and deleted in one step, so two concurrent callers cannot both get the token.
        var activeCardToken = await _database.StringGetDeleteAsync(storageKey);
        
        // A missing key and a stored empty string both end here, so neither one yields a Result.
        if (activeCardToken.IsNullOrEmpty)
        {
            throw new NotFoundException();
        }
        
        return new Result(activeCardToken);
    }
}
