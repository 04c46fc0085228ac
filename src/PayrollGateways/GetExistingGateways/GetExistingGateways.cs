/*
 * Returns the distinct gateways used by one publisher's payrolls. It filters payrolls on publisher
 * id, projects each row to its gateway and lets the database remove duplicates, so a publisher
 * with no payrolls yields an empty list.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;

namespace PublisherBackend.PayrollManagement.GetExistingGateways;

public sealed record Query(Guid PublisherId) : IRequest<IEnumerable<PayrollGateway>>;

public sealed class QueryHandler : IRequestHandler<Query, IEnumerable<PayrollGateway>>
{
	private readonly PublisherBackendDbContext _dbContext;

	public QueryHandler(PublisherBackendDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	public async Task<IEnumerable<PayrollGateway>> Handle(Query request, CancellationToken ct)
	{
		return await _dbContext
					.Payrolls
					.AsQueryable()
					.Where(x => x.PublisherId == request.PublisherId)
					.Select(x => x.Gateway)
					.Distinct()
					.ToListAsync(ct);
	}
}
