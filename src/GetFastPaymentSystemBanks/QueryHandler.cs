/*
 * Lists the fast payment system banks a publisher can pay out to, choosing the source from the
 * publisher's configured payroll gateways. The available gateways are collected from every
 * configuration entry. YooMoney is checked first, then TinkoffSbp, and both answers are mapped
 * onto the same ResultElement shape. With neither gateway available, NotFoundException is raised.
 */
using Core.Exceptions;
using MediatR;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.PayrollManagement.GetFastPaymentSystemBanks;

public class QueryHandler : IRequestHandler<Query, List<ResultElement>>
{
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    public QueryHandler(IConfigHubClient configHub, IMediator mediator)
    {
        _configHub = configHub;
        _mediator = mediator;
    }

    public async Task<List<ResultElement>> Handle(Query request, CancellationToken cancellationToken)
    {
        var payrollGateways = await _configHub.GetValue<List<PayrollGateways>>(
            "publisherSettings.payrollGateways", request.PublisherId);
        // A missing configuration becomes an empty sequence, which leads to the NotFoundException
        // below.
        var availableGateways = payrollGateways?.SelectMany(x => x.Available) ?? Array.Empty<PayrollGateway>();

        List<ResultElement> result;
        // YooMoney takes priority, so a publisher with both gateways gets YooMoney's bank list.
        if (availableGateways.Contains(PayrollGateway.YooMoney))
        {
            result = (await _mediator.Send(new PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetFastPaymentSystem.Query(request.PublisherId),
                    cancellationToken))
                .Select(x => new ResultElement(x.BankId, x.Name))
                .ToList();
        }
        else if (availableGateways.Contains(PayrollGateway.TinkoffSbp))
        {
            // The Tinkoff member id fills BankId and the Russian member name fills Name.
            result = (await _mediator.Send(new PublisherBackend.PayrollExecutor.Contracts.Tinkoff.TinkoffSbp.GetSbpMembers.Query(request.PublisherId),
                    cancellationToken))
                .Select(x => new ResultElement(x.MemberId, x.MemberNameRus))
                .ToList();
        }
        else
        {
            throw new NotFoundException();
        }

        return result;
    }
}
