/*
 * Tells whether a customer has red or green fraud reports within one publisher, reading
 * fraud_reports without tracking and skipping rows whose DeletedAt is set.
 */
using Core.Antifraud;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;

namespace PublisherBackend.FraudReportManagement.Contracts.GetCustomerFraudReports;

/// <summary>Whether the customer has red or green fraud reports within the publisher.</summary>
public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<CustomerFraudReports>;

public sealed record CustomerFraudReports(bool HasRed, bool HasGreen);

public sealed class QueryHandler(PublisherBackendDbContext dbContext) : IRequestHandler<Query, CustomerFraudReports>
{
    public async Task<CustomerFraudReports> Handle(Query request, CancellationToken cancellationToken)
    {
        // Only reports on the customer id count, not reports on a destination; Distinct leaves at
        // most one entry per level.
        var levels = await dbContext.FraudReports
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == request.PublisherId
                        && x.Type == FraudReportEntityType.Customer
                        && x.Value == request.CustomerId)
            .Select(x => x.Level)
            .Distinct()
            .ToListAsync(cancellationToken);
        // Yellow and violet are fetched but set neither flag; no reports gives (false, false).
        return new CustomerFraudReports(levels.Contains("red"), levels.Contains("green"));
    }
}
