using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.ECommPay;

/// <summary>
/// ECommPay request signature: HMAC-SHA512, keyed by the project's secret, over the "key:value" pairs of
/// every field but "signature" (nested fields flattened by path, e.g. "customer:id:42"), sorted and joined
/// with ";", in base64.
/// </summary>
public sealed class SignatureProcessor(string secretKey)
{
    private const string SignatureField = "signature";

    public void Sign(ref JObject @params) => @params[SignatureField] = Compute(@params);

    public bool Verify(JObject body) => body.Value<string>(SignatureField) == Compute(body);

    private string Compute(JObject @params)
    {
        var pairs = @params.Properties()
            .Where(p => p.Name != SignatureField)
            .SelectMany(p => Flatten(p.Name, p.Value))
            .Order(StringComparer.Ordinal);
        using var hmac = new HMACSHA512(Encoding.UTF8.GetBytes(secretKey));
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(string.Join(";", pairs))));
    }

    private static IEnumerable<string> Flatten(string path, JToken token) => token switch
    {
        JObject obj => obj.Properties().SelectMany(p => Flatten($"{path}:{p.Name}", p.Value)),
        JArray array => array.SelectMany((item, index) => Flatten($"{path}:{index}", item)),
        JValue { Type: JTokenType.Boolean } value => [$"{path}:{((bool)value ? 1 : 0)}"],
        JValue value => [$"{path}:{Convert.ToString(value.Value, CultureInfo.InvariantCulture)}"],
        _ => []
    };
}
