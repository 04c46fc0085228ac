// Stand-in support: the JSON data file that every stand-in of this folder answers from.
// Its shape: { "publishers": { "<publisher id>": { "config": {...}, "executor": {...}, "solarStaff": {...},
// "platform": {...}, "receipts": {...}, "communications": {...} } } } (see README.md).
using Newtonsoft.Json.Linq;

namespace Services;

public class StubDataOptions
{
    /// <summary>Path of the data file; it is read on every question, so edits apply at once.</summary>
    public string DataFile { get; set; } = string.Empty;
}

public sealed class StubData(StubDataOptions options)
{
    /// <summary>The token at the dotted path inside the publisher's section, or null.</summary>
    public JToken? Get(Guid publisherId, string path) => Load()["publishers"]?[publisherId.ToString()]?.SelectToken(path);

    public T? Get<T>(Guid publisherId, string path) =>
        Get(publisherId, path) is { Type: not JTokenType.Null } token ? token.ToObject<T>() : default;

    /// <summary>The elements of the array at the path, or none.</summary>
    public IEnumerable<JToken> Items(Guid publisherId, string path) => Get(publisherId, path)?.Children() ?? Enumerable.Empty<JToken>();

    /// <summary>The elements of the array at the path in every publisher's section.</summary>
    public IEnumerable<JToken> ItemsOfAll(string path) => Load().SelectTokens($"publishers.*.{path}[*]");

    private JObject Load() => JObject.Parse(File.ReadAllText(options.DataFile));
}
