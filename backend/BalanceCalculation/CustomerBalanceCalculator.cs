using Core.Locking;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.BalanceCalculation;

public interface ICustomerBalanceCalculator
{
    /// <summary>Serialises balance changes of one customer; disposing the result releases the lock.</summary>
    Task<IDisposable> TryLockCustomerBalance(string customerId, Guid publisherId);

    /// <summary>The customer's balances by currency, in minor units.</summary>
    Task<Dictionary<string, long>> GetCustomerBalance(string customerId, Guid publisherId, bool gatewayGroup);

    /// <summary>
    /// Changes (or adds) the tracked balance row; a negative delta is a debit. The caller's SaveChangesAsync
    /// stores it, together with the payout it belongs to.
    /// </summary>
    Task IncrementCustomerBalance(string customerId, string currency, long delta, Guid publisherId);
}

public sealed class CustomerBalanceCalculator(PublisherBackendDbContext dbContext, ILockManager lockManager) : ICustomerBalanceCalculator
{
    public Task<IDisposable> TryLockCustomerBalance(string customerId, Guid publisherId) =>
        lockManager.TryAcquire($"balances.{publisherId}.{customerId}");

    /// <summary>Balances are kept per currency only, so gatewayGroup does not change the answer.</summary>
    public Task<Dictionary<string, long>> GetCustomerBalance(string customerId, Guid publisherId, bool gatewayGroup) =>
        dbContext.CustomerBalances
            .AsNoTracking()
            .Where(x => x.PublisherId == publisherId && x.CustomerId == customerId)
            .ToDictionaryAsync(x => x.Currency, x => x.Value);

    public async Task IncrementCustomerBalance(string customerId, string currency, long delta, Guid publisherId)
    {
        var balance = await dbContext.CustomerBalances.FindAsync(publisherId, customerId, currency);
        if (balance is null)
        {
            balance = new DbCustomerBalance { PublisherId = publisherId, CustomerId = customerId, Currency = currency };
            dbContext.CustomerBalances.Add(balance);
        }

        balance.Value += delta;
    }
}
