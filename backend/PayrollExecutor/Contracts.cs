// Contracts of the payout executor service; their handlers are stand-ins (stubs/Services).
using MediatR;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts;

namespace PublisherBackend.PayrollExecutor.Contracts
{
    /// <summary>A publisher's gateway with its executor settings.</summary>
    public class ExecutorConfigBase
    {
        public PayrollGateway Gateway { get; set; }
        public ExecutorSettingsConfig Settings { get; set; } = new();
    }

    public class ExecutorSettingsConfig
    {
        public GatewayLimits Limits { get; set; } = new();
        public CommissionSettings Commission { get; set; } = new();
    }

    /// <summary>Payout limits in minor units; a null maximum means no cap.</summary>
    public class GatewayLimits
    {
        public long MinimumAmount { get; set; }
        public long? MaximumOnetimeAmount { get; set; }
        public long? MaximumMonthlyAmount { get; set; }
        public long? MaximumAnnualAmount { get; set; }
    }

    /// <summary>A gateway's commission: Percent of the value plus Fixed (minor units).</summary>
    public class CommissionSettings
    {
        public decimal Percent { get; set; }
        public long Fixed { get; set; }

        /// <summary>Rounded up to a whole minor unit, e.g. 1.5% of 1001 plus 10 gives 26.</summary>
        public long RetrieveCommissionFromValue(long value) => (long)Math.Ceiling(value * Percent / 100m) + Fixed;
    }

    public static class GetPublisherGatewaysSettings
    {
        /// <summary>Settings of those of the gateways the publisher has.</summary>
        public sealed record Query(Guid PublisherId, PayrollGateway[] Gateways) : IRequest<IReadOnlyDictionary<PayrollGateway, ExecutorSettingsConfig>>;
    }
}

namespace PublisherBackend.PayrollExecutor.Contracts.GetCommission
{
    public sealed record Query(Guid PublisherId, PayrollGateway[] Gateways) : IRequest<IReadOnlyDictionary<PayrollGateway, CommissionSettings>>;
}

namespace PublisherBackend.PayrollExecutor.Contracts.ECommPay.GetExecutorConfig
{
    public sealed record Query(Guid PublisherId) : IRequest<ExecutorConfig>;

    /// <summary>The publisher's ECommPay project and the secret its requests are signed with.</summary>
    public sealed record ExecutorConfig(long ProjectId, string SecretKey);
}

namespace PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetAccountId
{
    public sealed record Query(Guid PublisherId, PayrollGateway Gateway) : IRequest<string?>;
}

namespace PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetFastPaymentSystem
{
    /// <summary>Banks of the fast payment system (SBP) that YooMoney pays to.</summary>
    public sealed record Query(Guid PublisherId) : IRequest<IEnumerable<Bank>>;

    public sealed record Bank(string BankId, string Name);
}

namespace PublisherBackend.PayrollExecutor.Contracts.Tinkoff.TinkoffSbp.GetSbpMembers
{
    public sealed record Query(Guid PublisherId) : IRequest<IEnumerable<SbpMember>>;

    public sealed record SbpMember(string MemberId, string MemberNameRus);
}

namespace PublisherBackend.PayrollExecutor.Contracts.QiwiTerminal.GetBankCardEncryptionKey
{
    public static class GetBankCardEncryptionKey
    {
        /// <summary>The publisher's RSA public key (PEM) that bank card numbers are encrypted with.</summary>
        public sealed record Query(Guid PublisherId) : IRequest<string>;
    }
}

namespace PublisherBackend.PayrollExecutor.Contracts.SolarStaff
{
    /// <summary>Stored with a SolarStaff payout: whom SolarStaff pays.</summary>
    public class DestinationProperties
    {
        public long WorkerId { get; set; }
        public long FreelancerId { get; set; }
    }

    /// <summary>A SolarStaff destination as the customer sends it: a payout method's type and id.</summary>
    public class Destination
    {
        public string Type { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
    }
}
