// Replacement of the maker's Core.Locking (not available here): distributed locks over Redis.
using Core.Locking.Abstractions;
using StackExchange.Redis;

namespace Core.Locking
{
    public interface ILockManager
    {
        /// <summary>Takes the lock at once or throws; disposing the result releases it.</summary>
        /// <exception cref="LockNotAcquiredException">when the key is held elsewhere</exception>
        Task<IDisposable> TryAcquire(string key);
    }

    public class LockOptions
    {
        /// <summary>A lock left by a crashed holder expires after this time.</summary>
        public TimeSpan Expiry { get; set; } = TimeSpan.FromMinutes(1);
    }

    public sealed class RedisLockManager(IConnectionMultiplexer redis, LockOptions options) : ILockManager
    {
        public async Task<IDisposable> TryAcquire(string key)
        {
            var database = redis.GetDatabase();
            var redisKey = new RedisKey("lock." + key);
            var token = Guid.NewGuid().ToString();
            if (!await database.LockTakeAsync(redisKey, token, options.Expiry))
            {
                throw new LockNotAcquiredException(key);
            }

            return new Releaser(database, redisKey, token);
        }

        private sealed class Releaser(IDatabase database, RedisKey key, string token) : IDisposable
        {
            public void Dispose() => database.LockRelease(key, token);
        }
    }
}

namespace Core.Locking.Abstractions
{
    public class LockNotAcquiredException(string key) : Exception($"Lock '{key}' is held elsewhere.");
}
