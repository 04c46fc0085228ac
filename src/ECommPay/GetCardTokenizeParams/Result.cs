/*
 * Wraps the signed tokenization parameters as a JSON object for the caller.
 */
using Newtonsoft.Json.Linq;

namespace PublisherBackend.PayrollManagement.ECommPay.GetCardTokenizeParams;

public record Result(JObject Params);
