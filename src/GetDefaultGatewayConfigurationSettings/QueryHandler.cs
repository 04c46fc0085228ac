/*
 * Resolves a publisher's default payroll gateway for one currency and returns that gateway with
 * its executor settings. The handler first reads the publisher's gateway configuration from the
 * config hub, then asks MediatR for that one gateway's settings. A missing or NotDefined default
 * raises NotSupportedException, and settings the executor did not return raise NotFoundException.
 */
using Core.Exceptions;
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts;

namespace PublisherBackend.PayrollManagement.GetDefaultGatewayConfigurationSettings;

public class QueryHandler : IRequestHandler<Query, ExecutorConfigBase>
{
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    public QueryHandler(IConfigHubClient configHub, IMediator mediator)
    {
        _configHub = configHub;
        _mediator = mediator;
    }
    
    public async Task<ExecutorConfigBase> Handle(Query request, CancellationToken cancellationToken)
    {
        var payrollGate = await _configHub.GetItem<PayrollGateways>(
            "publisherSettings.payrollGateways",
            request.PublisherId,
            x => x.Value<string>(nameof(Query.Currency).ToLower())?.ToLower() == request.Currency.ToLower());
        // The gateway is taken only when DefaultGateway is set; otherwise it stays null and the
        // next check rejects it.
        PayrollGateway? defaultGateway = payrollGate.DefaultGateway != null ? payrollGate.Default : null;
        if (defaultGateway is null || defaultGateway == PayrollGateway.NotDefined)
            throw new NotSupportedException($"Default payroll gateway for currency {request.Currency} publisher {request.PublisherId} is not defined");
        // Only the single default gateway is requested, so the returned dictionary holds at most
        // that key.
        var result = await _mediator.Send(
            new PublisherBackend.PayrollExecutor.Contracts.GetPublisherGatewaysSettings.Query(request.PublisherId, new[] {defaultGateway.Value}),
            cancellationToken);

        // After this check, GetValueOrDefault below always finds the key.
        if (!result.ContainsKey(defaultGateway.Value))
            throw new NotFoundException($"{defaultGateway} executor settings for publisher {request.PublisherId} was not found");

        return new ExecutorConfigBase
        {
            Gateway = defaultGateway.Value,
            Settings = result.GetValueOrDefault(defaultGateway.Value)
        };
    }
}
