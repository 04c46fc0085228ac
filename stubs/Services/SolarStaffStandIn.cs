// Stand-in for the SolarStaff freelance payout service (not available here): each customer's freelancer
// account and payout methods are in "solarStaff.<customer id>" of the publisher's section in the stand-in
// data file.
using Core.Exceptions;
using MediatR;
using GetFreelancer = PublisherBackend.SolarStaff.Contracts.Freelancer.GetFromRemote;
using GetFreelancerPayout = PublisherBackend.SolarStaff.Contracts.FreelancerPayout.Get;

namespace Services;

public sealed class SolarStaffStandIn(StubData data) :
    IRequestHandler<GetFreelancer.Query, GetFreelancer.Worker>,
    IRequestHandler<GetFreelancerPayout.Query, GetFreelancerPayout.Response>
{
    public Task<GetFreelancer.Worker> Handle(GetFreelancer.Query request, CancellationToken ct) =>
        Task.FromResult(data.Get<GetFreelancer.Worker>(request.PublisherId, $"solarStaff['{request.CustomerId}']")
                        ?? throw new NotFoundException($"SolarStaff has no freelancer for customer '{request.CustomerId}'."));

    /// <summary>Fails (IsSuccess false) for a customer SolarStaff does not know.</summary>
    public Task<GetFreelancerPayout.Response> Handle(GetFreelancerPayout.Query request, CancellationToken ct)
    {
        var methods = data.Get<GetFreelancerPayout.PayoutMethods>(request.PublisherId, $"solarStaff['{request.CustomerId}'].payoutMethods");
        return Task.FromResult(new GetFreelancerPayout.Response(methods is not null, methods));
    }
}
