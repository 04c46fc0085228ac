// Contracts of the SolarStaff service; their handlers are stand-ins (stubs/Services).
using MediatR;

namespace PublisherBackend.SolarStaff.Contracts.Freelancer.GetFromRemote
{
    public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<Worker>;

    /// <summary>The customer's freelancer account at SolarStaff; Status "Verified" may be paid.</summary>
    public sealed record Worker(long WorkerId, long FreelancerId, string? Status);
}

namespace PublisherBackend.SolarStaff.Contracts.FreelancerPayout.Get
{
    /// <summary>The payout methods the freelancer has at SolarStaff.</summary>
    public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<Response>;

    public sealed record Response(bool IsSuccess, PayoutMethods? Result);

    public sealed record PayoutMethods(
        IReadOnlyCollection<PayoutMethod> Cards,
        IReadOnlyCollection<PayoutMethod> BankAccountSEPA,
        IReadOnlyCollection<PayoutMethod> BankAccountSWIFT,
        IReadOnlyCollection<PayoutMethod> BankAccountBIC,
        IReadOnlyCollection<PayoutMethod> WalletWebMoney);

    public sealed record PayoutMethod(string Id, bool IsPayable);
}
