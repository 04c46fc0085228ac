/*
 * Reads one customer's phone code and number from the customer registrations for a given
 * publisher, and returns null when no registration matches. The query runs without change tracking
 * and fetches only the two phone columns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Core.Storage.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore;

using PublisherBackend.Storage;

namespace PublisherBackend.PayrollManagement;

public sealed class CustomerPhoneRetriever : ICustomerPhoneRetriever
{
    private readonly PublisherBackendDbContext _dbContext;

    public CustomerPhoneRetriever(PublisherBackendDbContext dbContext) => _dbContext = dbContext;

    public async Task<CustomerPhone> GetPhoneForCustomerId(string customerId, Guid publisherId, CancellationToken cancellationToken = default)
    {
        // SingleOrDefaultAsync returns null when no row matches both the publisher and the
        // customer id, and throws when more than one row matches.
        var data = await _dbContext.CustomerRegistrations.NotDeleted().AsQueryable().AsNoTracking()
            .Where(x => x.PublisherId == publisherId)
            .Where(cr => cr.CustomerId == customerId)
            .Select(cr => new {cr.PhoneCode, cr.PhoneNumber})
            .SingleOrDefaultAsync(cancellationToken);

        // When no registration matches, the caller gets null rather than a CustomerPhone with
        // empty fields.
        return data == null ? null : new CustomerPhone(data.PhoneCode, data.PhoneNumber);
    }
}
