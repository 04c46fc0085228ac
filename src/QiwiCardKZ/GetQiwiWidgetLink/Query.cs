/*
 * Builds a signed link to a card-entry widget for a Qiwi KZ payout. The query record rebuilds the
 * callback URL and the extra request parameters as encoded query strings, caching each on first
 * read. The handler stores a pending payroll row, joins both strings with '&' into one path, and
 * signs the pending Id, agent Id and path with HMAC-SHA256 under the configured secret. It fills
 * the link template with these values and returns the link with the pending Id.
 */
using System.Text;
using MediatR;
using Microsoft.Extensions.Options;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using System.Security.Cryptography;
using System.Text.Encodings.Web;

namespace PublisherBackend.PayrollManagement.QiwiCardKZ.GetQiwiWidgetLink;

public sealed record Query(string CallBackUrl, Dictionary<string, string> HttpRequestQuery) : IRequest<WidgetLinkResponse>
{
    /// <summary>
    /// Cache for EncodedCallBackUrl; an empty result is not cached and is recomputed on every read.
    /// </summary>
    private string _encodedCallBackUrl = string.Empty;
    private string _encodedHttpRequestQuery = string.Empty;

    public string EncodedCallBackUrl
    {
        get
        {
            if (string.IsNullOrEmpty(_encodedCallBackUrl))
            {
                var urlParams = new Uri(CallBackUrl);

                // Pairs that do not split into exactly two parts on '=' are dropped, e.g. 'flag'
                // or 'a=b=c'. A repeated key makes ToDictionary throw, and a relative CallBackUrl
                // makes the Uri constructor throw. A callback with no query yields 'path?'.
                var queryParams = urlParams.Query.TrimStart('?')
                    .Split('&')
                    .Select(x => x.Split('='))
                    .Where(x => x.Length == 2)
                    .ToDictionary(key => key[0], value => Uri.UnescapeDataString(value[1]));

                // Rebuilds the callback as path?params with each value (unescaped above, as
                // Uri.Query escapes it) URL-encoded once; keys are left as given.
                _encodedCallBackUrl = string.Join('?', urlParams.GetLeftPart(UriPartial.Path), GetEncodedQueryString(queryParams));
            }

            return _encodedCallBackUrl;
        }
    }

    public string EncodedHttpRequestQuery
    {
        get
        {
            if (string.IsNullOrEmpty(_encodedHttpRequestQuery))
                _encodedHttpRequestQuery = GetEncodedQueryString(HttpRequestQuery);

            return _encodedHttpRequestQuery;
        }
    }

    /// <summary>
    /// Joins key=value pairs with '&amp;', encoding only the values, in dictionary enumeration
    /// order; an empty dictionary gives an empty string.
    /// </summary>
    private string GetEncodedQueryString(Dictionary<string, string> queryParams)
    {
        var stb = new StringBuilder();

        foreach (var queryParam in queryParams)
        {
            stb.Append($"{queryParam.Key}={UrlEncoder.Default.Encode(queryParam.Value)}&");
        }

        return stb.ToString().TrimEnd('&');
    }
}

public class QueryHandler : IRequestHandler<Query, WidgetLinkResponse>
{
    private readonly QiwiCardKzWidgetLinkOptions _widgetLinkOptions;
    private readonly PublisherBackendDbContext _dbContext;
    private const string WidgetLinkTemplate = "{0}/form?agentId={1}&requestId={2}&language=ru&agentCallbackUrl={3}&agentSign={4}";

    public QueryHandler(IOptions<QiwiCardKzWidgetLinkOptions> options, PublisherBackendDbContext dbContext)
    {
        _widgetLinkOptions = options.Value;
        _dbContext = dbContext;
    }

    public async Task<WidgetLinkResponse> Handle(Query request, CancellationToken ct)
    {
        var date = DateTimeOffset.UtcNow;
            
        var payrollPending = new PayrollQiwiCardPanPending()
        {
            Id = 0,
            CreatedAt = date, 
            UpdatedAt = date,
        };
            
        _dbContext.QiwiCardPanPendingPayrolls.Add(
            payrollPending
        );
        // The Id read after this save is used as requestId and inside the signature, so the save
        // must come before both.
        await _dbContext.SaveChangesAsync();
        
        var path = string.Join("&", request.EncodedCallBackUrl, request.EncodedHttpRequestQuery);
        var agentSign = GetAgentSign(payrollPending.Id.ToString(), path);

        // The path is URL-encoded once more as a whole for the agentCallbackUrl parameter, while
        // the signature covers it before this second encoding.
        return new WidgetLinkResponse(string.Format(WidgetLinkTemplate, _widgetLinkOptions.Url, _widgetLinkOptions.AgentId, payrollPending.Id, UrlEncoder.Default.Encode(path), agentSign), payrollPending.Id);
    }

    private string GetAgentSign(string payrollId, string callBckUrl)
    {
        var data = string.Join(';', payrollId, _widgetLinkOptions.AgentId, callBckUrl);
        
        byte[] secretKeyBytes = System.Text.Encoding.UTF8.GetBytes(_widgetLinkOptions.AgentSecretKey);
        byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(data);

        using (HMACSHA256 hmac = new HMACSHA256(secretKeyBytes))
        {
            byte[] hashBytes = hmac.ComputeHash(dataBytes);
            // Lowercase hex without dashes: the 32 hash bytes become 64 characters.
            string signature = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();

            return signature;
        }
    }
}
