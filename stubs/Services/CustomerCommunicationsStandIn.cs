// Stand-in for the customer communications service (not available here): the communications each customer
// confirmed are listed in "communications.<customer id>" of the publisher's section in the stand-in data file.
using MediatR;
using HasCustomerConfirmedCommunication = PublisherBackend.CustomerCommunications.Contracts.HasCustomerConfirmedCommunication;

namespace Services;

public sealed class CustomerCommunicationsStandIn(StubData data) : IRequestHandler<HasCustomerConfirmedCommunication.Query, bool>
{
    public Task<bool> Handle(HasCustomerConfirmedCommunication.Query request, CancellationToken ct) =>
        Task.FromResult(data.Items(request.PublisherId, $"communications['{request.CustomerId}']")
            .Any(x => (string?)x == request.Type.ToString()));
}
