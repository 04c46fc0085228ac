/*
 * Tests gateway flows that run beside payroll creation: ECommPay card tokenization and two Qiwi
 * helpers. Tokenization works as a chain. GetCardTokenizeParams hands out parameters signed with
 * the publisher's secret, a signed callback stores a card token, and GetActiveCardToken returns
 * that token once. SignatureProcessor, with the same secret, signs the test callbacks and verifies
 * the returned parameters. The Qiwi tests recompute the widget link's HMAC and decrypt the
 * terminal's RSA ciphertext to compare both with the inputs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Core.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using PublisherBackend.ECommPay;
using PublisherBackend.PayrollManagement.QiwiCardKZ;
using ActiveCardToken = PublisherBackend.PayrollManagement.ECommPay.GetActiveCardToken;
using TokenizeCallback = PublisherBackend.PayrollManagement.ECommPay.ReceiveCardTokenizeCallback;
using TokenizeParams = PublisherBackend.PayrollManagement.ECommPay.GetCardTokenizeParams;

namespace PublisherBackend.PayrollManagement.Tests;

/// <summary>Card tokenization through ECommPay and the Qiwi card flows.</summary>
[Collection(nameof(PayrollCollection))]
public class GatewayIntegrationTests(TestHost host)
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own publisher here.
    /// </summary>
    private readonly Guid _publisherId = host.AddPublisher();

    [Fact]
    public async Task TokenizeParams_are_signed_with_the_publishers_secret()
    {
        // Project id 77 and the secret test-secret belong to the publisher the host creates.
        var result = await host.Send(new TokenizeParams.Query(_publisherId, "c-1"));

        Assert.Equal((77, "c-1", "card_tokenize"), (result.Params.Value<int>("project_id"), result.Params.Value<string>("customer_id"), result.Params.Value<string>("type")));
        Assert.True(new SignatureProcessor("test-secret").Verify(result.Params));
    }

    [Fact]
    public async Task A_signed_tokenize_callback_sets_the_active_card_token_which_is_read_once()
    {
        await host.Send(new TokenizeCallback.Command(_publisherId, Signed("""{ "token": "tok-1", "customer": { "id": "c-1" }, "card": { "last4": 1234, "saved": true } }""")));

        // The second read fails, so reading the token also removes it.
        Assert.Equal("tok-1", (await host.Send(new ActiveCardToken.Query(_publisherId, "c-1"))).Token);
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new ActiveCardToken.Query(_publisherId, "c-1")));
    }

    [Theory]
    [InlineData("""{ "token": "tok-1", "customer": { "id": "c-1" } }""", "missingSignature")]
    [InlineData("""{ "customer": { "id": "c-1" } }""", "token: missing")]
    [InlineData("""{ "token": "tok-1", "customer": { "name": "x" } }""", "customer.id: missing")]
    public async Task A_tokenize_callback_without_its_parts_is_refused(string body, string error)
    {
        var json = JObject.Parse(body);
        // Every case but the first is signed, so the error names the missing part rather than the
        // signature.
        if (error != "missingSignature") json = Signed(body);

        Assert.Equal(error, (await Assert.ThrowsAsync<NotValidException>(() => host.Send(new TokenizeCallback.Command(_publisherId, json)))).Message);
    }

    [Fact]
    public async Task A_tokenize_callback_with_a_changed_field_is_refused()
    {
        var body = Signed("""{ "token": "tok-1", "customer": { "id": "c-1" } }""");
        // Changing customer.id after signing breaks the signature. No token is stored for c-2
        // either.
        body["customer"]!["id"] = "c-2";

        Assert.Equal("invalidSignature", (await Assert.ThrowsAsync<NotValidException>(() => host.Send(new TokenizeCallback.Command(_publisherId, body)))).Message);
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new ActiveCardToken.Query(_publisherId, "c-2")));
    }

    [Fact]
    public async Task QiwiWidgetLink_is_signed_for_its_pending_request()
    {
        var options = host.Services.GetRequiredService<IOptions<QiwiCardKzWidgetLinkOptions>>().Value;

        // Extra query values are appended to the callback URL, and the space is sent as %20.
        var link = await host.Send(new QiwiCardKZ.GetQiwiWidgetLink.Query("https://shop.local/done?order=42&note=a b", new() { ["lang"] = "ru" }));

        var query = HttpUtility.ParseQueryString(new Uri(link.WidgetLink).Query);
        Assert.StartsWith(options.Url + "/form?", link.WidgetLink);
        Assert.Equal((options.AgentId, link.PendingPayrollId.ToString()), (query["agentId"], query["requestId"]));
        Assert.Equal("https://shop.local/done?order=42&note=a%20b&lang=ru", query["agentCallbackUrl"]);
        // agentSign is the lower-case hex HMAC-SHA256, keyed with AgentSecretKey, of
        // requestId;agentId;callbackUrl. The URL is taken as decoded from the link.
        var data = $"{link.PendingPayrollId};{options.AgentId};{query["agentCallbackUrl"]}";
        Assert.Equal(Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(options.AgentSecretKey), Encoding.UTF8.GetBytes(data))), query["agentSign"]);
    }

    [Fact]
    public async Task QiwiTerminal_destination_is_the_masked_card_and_its_ciphertext_under_the_publishers_key()
    {
        using var rsa = RSA.Create(2048);
        var publisherId = host.AddPublisher(x => x["executor"]!["qiwiTerminal"] = new JObject { ["publicKey"] = rsa.ExportSubjectPublicKeyInfoPem() });

        // The destination is masked card and Base64 ciphertext joined by a colon. The mask keeps
        // the first six and last four digits, and the ciphertext decrypts with the private key
        // under PKCS#1 padding.
        var destination = (await host.Send(new QiwiTerminal.GetBankCardDestination.Query("4111222233334444", publisherId))).Destination;

        var parts = destination.Split(':');
        Assert.Equal("411122******4444", parts[0]);
        Assert.Equal("4111222233334444", Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(parts[1]), RSAEncryptionPadding.Pkcs1)));
    }

    /// <summary>
    /// Signs a callback body with test-secret. Sign takes the object by ref, so the returned object
    /// is the signed one.
    /// </summary>
    private static JObject Signed(string json)
    {
        var body = JObject.Parse(json);
        new SignatureProcessor("test-secret").Sign(ref body);
        return body;
    }
}
