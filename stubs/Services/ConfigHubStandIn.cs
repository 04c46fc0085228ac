// Stand-in for the ConfigHub configuration service (not available here): each publisher's settings are
// the "config" object of its section in the stand-in data file.
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace Services;

public sealed class ConfigHubStandIn(StubData data) : IConfigHubClient
{
    /// <summary>The file is read on every call, so there is no cache to skip.</summary>
    public Task<T?> GetValue<T>(string key, Guid publisherId, bool useCache = true) =>
        Task.FromResult(data.Get<T>(publisherId, Path(key)));

    public Task<T> GetItem<T>(string key, Guid publisherId, Func<JToken, bool> predicate) =>
        Task.FromResult(data.Items(publisherId, Path(key)).Where(predicate).Select(x => x.ToObject<T>()).FirstOrDefault()!);

    public Task<bool> GetBool(string key, Guid publisherId) => Task.FromResult(data.Get<bool>(publisherId, Path(key)));

    public Task<int> GetInt(string key, Guid publisherId) => Task.FromResult(data.Get<int>(publisherId, Path(key)));

    public Task<uint> GetUInt(string key, Guid publisherId) => Task.FromResult(data.Get<uint>(publisherId, Path(key)));

    public Task<string> GetString(string key, Guid publisherId) => Task.FromResult(data.Get<string>(publisherId, Path(key))!);

    private static string Path(string key) => "config." + key;
}
