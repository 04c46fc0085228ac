using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.ConfigHub.Client
{
    /// <summary>
    /// Per-publisher configuration. A key is a dotted path into the publisher's settings, such as
    /// "publisherSettings.payrollGateways"; a missing key gives the type's default.
    /// </summary>
    public interface IConfigHubClient
    {
        Task<T?> GetValue<T>(string key, Guid publisherId, bool useCache = true);

        /// <summary>The first element of the array at key that the predicate accepts.</summary>
        Task<T> GetItem<T>(string key, Guid publisherId, Func<JToken, bool> predicate);

        Task<bool> GetBool(string key, Guid publisherId);

        Task<int> GetInt(string key, Guid publisherId);

        Task<uint> GetUInt(string key, Guid publisherId);

        Task<string> GetString(string key, Guid publisherId);
    }
}

namespace PublisherBackend.ConfigHub.Client.Dto
{
    /// <summary>Payout gateways of one currency: those available and the default one.</summary>
    public class PayrollGateways
    {
        public string Currency { get; set; } = string.Empty;

        /// <summary>Name of the default gateway as configured; null when none is.</summary>
        public string? DefaultGateway { get; set; }

        public PayrollGateway Default => Enum.TryParse<PayrollGateway>(DefaultGateway, out var gateway) ? gateway : PayrollGateway.NotDefined;

        public PayrollGateway[] Available { get; set; } = [];
    }

    /// <summary>Amounts are in minor units.</summary>
    public class PublisherSettingsDto
    {
        public WorkMode WorkMode { get; set; }
        public bool IsModerated { get; set; }
        public long MaximumPayrollWithdrawalAmount { get; set; }
        public string MinimumCashbackCurrency { get; set; } = string.Empty;
        public long MinimumCashbackAmount { get; set; }
        public long MinimumFirstCashbackAmount { get; set; }
        public long MinimumSubsequentCashbackAmount { get; set; }
        public long MinimumCampaignsReceiptsAmount { get; set; }
    }
}

namespace PublisherBackend.ConfigHub.Client.Extensions
{
    public static class ConfigHubClientExtensions
    {
        public static async Task<IEnumerable<PayrollGateways>> GetPayrollGateways(this IConfigHubClient client, Guid publisherId) =>
            await client.GetValue<List<PayrollGateways>>("publisherSettings.payrollGateways", publisherId) ?? [];

        public static async Task<PublisherSettingsDto> GetPublisherSettings(this IConfigHubClient client, Guid publisherId) =>
            await client.GetValue<PublisherSettingsDto>("publisherSettings", publisherId) ?? new PublisherSettingsDto();
    }
}
