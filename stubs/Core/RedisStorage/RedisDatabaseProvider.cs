// Replacement of the maker's Core.RedisStorage (not available here): Redis databases over one shared connection.
using StackExchange.Redis;

namespace Core.RedisStorage;

public interface IRedisDatabaseProvider
{
    IDatabase GetDatabase(int db = -1);
}

public sealed class RedisDatabaseProvider(IConnectionMultiplexer connection) : IRedisDatabaseProvider
{
    public IDatabase GetDatabase(int db = -1) => connection.GetDatabase(db);
}
