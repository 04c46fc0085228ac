using Core.Exceptions;
using GetFreelancerQuery = PublisherBackend.SolarStaff.Contracts.Freelancer.GetFromRemote.Query;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.GetAdditionalRequirements.SolarStaff;

/// <summary>
/// What a SolarStaff payout requires of the customer beyond the common rules.
/// </summary>
public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<Result>;

public sealed record Result(CustomerAccountStatus AccountStatus);

public class QueryHandler : IRequestHandler<Query, Result>
{
    private readonly IMediator _mediator;

    public QueryHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<Result> Handle(Query request, CancellationToken cancellationToken)
    {
        try
        {
            var worker = await _mediator.Send(new GetFreelancerQuery(request.PublisherId, request.CustomerId), cancellationToken);
            return new Result(new CustomerAccountStatus(worker.Status));
        }
        catch (NotFoundException)
        {
            // No SolarStaff account yet: no status, so the requirement is unmet.
            return new Result(new CustomerAccountStatus(null!));
        }
    }
}
