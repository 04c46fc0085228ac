/*
 * Sums a customer's payroll amounts for one publisher over a creation-time window. It skips
 * deleted payrolls and those declined at commitment or check. An optional gateway narrows the set,
 * and a flag adds commission to each amount.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Payrolls.GetCustomerAmountForPeriod;

public class QueryHandler: IRequestHandler<Query, long>
{
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(PublisherBackendDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    
    public Task<long> Handle(Query request, CancellationToken cancellationToken)
    {
        var query = _dbContext.Payrolls
            .AsNoTracking()
            .NotDeleted()
            .Where(c => c.PublisherId == request.PublisherId && c.CustomerId == request.CustomerId)
            .Where(c => c.CommitmentStatus != PayrollCommitmentStatus.Declined && c.CheckStatus != PayrollCheckStatus.Declined)
            .Where(c => request.CreatedAtFrom <= c.CreatedAt && c.CreatedAt < request.CreatedAtTo);
        if (request.Gateway.HasValue)
            query = query.Where(x => x.Gateway == request.Gateway);
        
        
        // Summation runs in the database query, and no matching rows yield 0.
        return !request.IncludeCommission    
            ?  query.SumAsync(x => x.Amount, cancellationToken)
            : query.SumAsync(x => x.Amount + x.Commission, cancellationToken);
    }
}
