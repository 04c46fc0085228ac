/*
 * Counts a publisher's payrolls by check status under the given filters. The query groups matching
 * rows by CheckStatus in the database, and the handler adds each group's count into
 * PayrollsCheckStatusDto.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Payrolls.CheckStatus;

public class Command : IRequest<PayrollsCheckStatusDto>
{
	public GetPayrollsFilters Filters { get; }
	public Guid              PublisherId   { get; }

	public Command(GetPayrollsFilters filters, Guid publisherId)
	{
		Filters        = filters;
		PublisherId    = publisherId;
		// Writes the publisher id into the supplied filters object, so the caller's filters are
		// changed and the filtering extensions see this publisher.
		Filters.PublisherId = publisherId;
	}
}

public class CommandHandler : IRequestHandler<Command, PayrollsCheckStatusDto>
{
	private readonly PublisherBackendDbContext _dbContext;

	public CommandHandler(PublisherBackendDbContext dbContext)
	{
		_dbContext = dbContext;
	}

	public async Task<PayrollsCheckStatusDto> Handle(Command request, CancellationToken cancellationToken)
	{
		var couples = await _dbContext
						   .GetPayrollsWithCustomerStatistics(request.Filters)
						   .Where(x => x.PublisherId == request.PublisherId)
						   .FilterByRequest(request.Filters)
						   .GroupBy(c => c.CheckStatus)
						   .Select(g => new { Key = g.Key, Count = (uint) g.Count() })
						   .ToArrayAsync(cancellationToken);

		var r = new PayrollsCheckStatusDto();

		foreach (var couple in couples)
		{
			switch (couple.Key)
			{
				case PayrollCheckStatus.Unknown:
					r.Unknown += couple.Count;
					break;
				case PayrollCheckStatus.Approved:
					r.Approved += couple.Count;
					break;
				case PayrollCheckStatus.Disapproved:
					r.Disapproved += couple.Count;
					break;
				// Any status other than Unknown, Approved or Disapproved is counted as New;
				// statuses with no rows leave their counter at zero.
				default:
					r.New += couple.Count;
					break;
			}
		}

		return r;
	}
}

public class PayrollsCheckStatusDto
{
	public uint Unknown     { get; set; }
	public uint Approved    { get; set; }
	public uint Disapproved { get; set; }
	public uint New         { get; set; }
}
