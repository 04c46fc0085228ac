// Stand-in for the payout executor service (not available here): gateway settings, commissions and gateway
// accounts come from the "executor" object of the publisher's section in the stand-in data file.
using MediatR;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts;
using ECommPayConfig = PublisherBackend.PayrollExecutor.Contracts.ECommPay.GetExecutorConfig;
using GetBankCardEncryptionKey = PublisherBackend.PayrollExecutor.Contracts.QiwiTerminal.GetBankCardEncryptionKey.GetBankCardEncryptionKey;
using GetCommission = PublisherBackend.PayrollExecutor.Contracts.GetCommission;
using GetFastPaymentSystem = PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetFastPaymentSystem;
using GetSbpMembers = PublisherBackend.PayrollExecutor.Contracts.Tinkoff.TinkoffSbp.GetSbpMembers;
using GetYooMoneyAccountId = PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetAccountId;

namespace Services;

public sealed class PayrollExecutorStandIn(StubData data) :
    IRequestHandler<GetPublisherGatewaysSettings.Query, IReadOnlyDictionary<PayrollGateway, ExecutorSettingsConfig>>,
    IRequestHandler<GetCommission.Query, IReadOnlyDictionary<PayrollGateway, CommissionSettings>>,
    IRequestHandler<ECommPayConfig.Query, ECommPayConfig.ExecutorConfig>,
    IRequestHandler<GetBankCardEncryptionKey.Query, string>,
    IRequestHandler<GetYooMoneyAccountId.Query, string?>,
    IRequestHandler<GetFastPaymentSystem.Query, IEnumerable<GetFastPaymentSystem.Bank>>,
    IRequestHandler<GetSbpMembers.Query, IEnumerable<GetSbpMembers.SbpMember>>
{
    public Task<IReadOnlyDictionary<PayrollGateway, ExecutorSettingsConfig>> Handle(GetPublisherGatewaysSettings.Query request, CancellationToken ct) =>
        Task.FromResult(Gateways(request.PublisherId, request.Gateways, x => x));

    public Task<IReadOnlyDictionary<PayrollGateway, CommissionSettings>> Handle(GetCommission.Query request, CancellationToken ct) =>
        Task.FromResult(Gateways(request.PublisherId, request.Gateways, x => x.Commission));

    public Task<ECommPayConfig.ExecutorConfig> Handle(ECommPayConfig.Query request, CancellationToken ct) =>
        Task.FromResult(Required<ECommPayConfig.ExecutorConfig>(request.PublisherId, "executor.eCommPay"));

    public Task<string> Handle(GetBankCardEncryptionKey.Query request, CancellationToken ct) =>
        Task.FromResult(Required<string>(request.PublisherId, "executor.qiwiTerminal.publicKey"));

    public Task<string?> Handle(GetYooMoneyAccountId.Query request, CancellationToken ct) =>
        Task.FromResult(data.Get<string>(request.PublisherId, "executor.yooMoney.accountId"));

    public Task<IEnumerable<GetFastPaymentSystem.Bank>> Handle(GetFastPaymentSystem.Query request, CancellationToken ct) =>
        Task.FromResult(data.Get<IEnumerable<GetFastPaymentSystem.Bank>>(request.PublisherId, "executor.yooMoney.banks") ?? []);

    public Task<IEnumerable<GetSbpMembers.SbpMember>> Handle(GetSbpMembers.Query request, CancellationToken ct) =>
        Task.FromResult(data.Get<IEnumerable<GetSbpMembers.SbpMember>>(request.PublisherId, "executor.tinkoffSbp.members") ?? []);

    /// <summary>Those of the gateways that the publisher has settings for.</summary>
    private IReadOnlyDictionary<PayrollGateway, T> Gateways<T>(Guid publisherId, PayrollGateway[] gateways, Func<ExecutorSettingsConfig, T> select)
    {
        var settings = data.Get<Dictionary<PayrollGateway, ExecutorSettingsConfig>>(publisherId, "executor.gateways") ?? [];
        return gateways.Distinct()
            .Where(settings.ContainsKey)
            .ToDictionary(x => x, x => select(settings[x]));
    }

    private T Required<T>(Guid publisherId, string path) =>
        data.Get<T>(publisherId, path) ?? throw new InvalidOperationException($"The executor has no '{path}' for publisher {publisherId}.");
}
