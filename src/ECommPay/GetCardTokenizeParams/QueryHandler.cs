/*
 * Builds the signed parameter set for an ECommPay card tokenization request. It gets the
 * publisher's executor config through the mediator, fills in the project id, customer id and
 * request type, then signs the object with the config's secret key.
 */
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.ECommPay;
using PublisherBackend.PayrollExecutor.Contracts.ECommPay.GetExecutorConfig;
using DomainQuery = PublisherBackend.PayrollManagement.ECommPay.GetCardTokenizeParams.Query;
using ExecutorConfigQuery = PublisherBackend.PayrollExecutor.Contracts.ECommPay.GetExecutorConfig.Query;

namespace PublisherBackend.PayrollManagement.ECommPay.GetCardTokenizeParams;

public sealed class QueryHandler(
    IMediator mediator) : IRequestHandler<DomainQuery, Result>
{
    private readonly IMediator _mediator = mediator;

    public async Task<Result> Handle(
        DomainQuery request,
        CancellationToken cancellationToken)
    {
        var config = await _mediator.Send(new ExecutorConfigQuery(request.PublisherId), default);
        var processor = new SignatureProcessor(config.SecretKey);
        // The property names become the JSON keys exactly as written, and ProjectId is cast to int
        // before serialization.
        var @params = JObject.FromObject(new
        {
            project_id = (int)config.ProjectId,
            customer_id = request.CustomerId,
            type = "card_tokenize" // возвращает токен карты для дальнейшей оплаты
        });

        // Signing runs after every field is set. Because @params is passed by ref, Result holds
        // whatever object Sign leaves in the variable.
        processor.Sign(ref @params);

        return new Result(@params);
    }
}
