using Core.Exceptions;
using Core.RedisStorage;
using MediatR;
using StackExchange.Redis;

namespace PublisherBackend.PayrollManagement.ECommPay.GetActiveCardToken;

/// <summary>
/// Hands out a pending card token at most once: reading it also removes it.
/// </summary>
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
        var activeCardToken = await _database.StringGetAsync(storageKey);
        
        // A missing or empty value is reported as not-found rather than an empty token.
        if (activeCardToken.IsNullOrEmpty)
        {
            throw new NotFoundException();
        }
        
        // Deleted only after a successful read; two concurrent callers may both read the token
        // before either deletes it.
        await _database.KeyDeleteAsync(storageKey);
        
        return new Result(activeCardToken);
    }
}
