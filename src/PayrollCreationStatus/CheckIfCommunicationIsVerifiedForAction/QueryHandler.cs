/*
 * Reports whether a customer's communication must be verified before an action, and whether that
 * requirement is met. The requirement comes from the publisher's customer-permissions config. Only
 * when it is on does the handler ask the channel verification cache about the customer's Email
 * channel. Otherwise IsSatisfied is not set.
 */
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.PayrollManagement.Contracts;
using PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.CheckIfCommunicationIsVerifiedForAction;
using PublisherBackend.PayrollManagement.Options;
using ChannelVerificationCache = PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.CheckIfCommunicationIsVerifiedForAction;

public class QueryHandler: IRequestHandler<Query, VerificationInfo>
{
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;
    
    public QueryHandler(IConfigHubClient configHub, IMediator mediator)
    {
        _configHub = configHub;
        _mediator = mediator;
    }

    public async Task<VerificationInfo> Handle(Query request, CancellationToken ct)
    {
        var settings =
            await _configHub.GetValue<CustomerPermissionsConfig>("payrollManagement.customerPermissions", request.PublisherId);
        // The constructor argument records whether verification is required. Callers read
        // IsSatisfied only when that flag is true.
        var response = new VerificationInfo(settings.NeedActionVerificationForCommunication);
        
        if (settings.NeedActionVerificationForCommunication)
        {
            // Only the Email channel is checked here, whatever channels the customer has.
            response.IsSatisfied = await _mediator.Send(
                new ChannelVerificationCache.Get.Query(request.PublisherId, request.CustomerId, Model.Enums.CustomerCommunicationType.Email), ct);
        }
        return response;
    }
}
