/*
 * Widget link settings: base URL, agent Id for the link and signature, and HMAC key.
 */
using PublisherBackend.PayrollManagement.QiwiCardKZ.GetQiwiWidgetLink;

namespace PublisherBackend.PayrollManagement.QiwiCardKZ;

public class QiwiCardKzWidgetLinkOptions
{
    public string Url { get; set; }
    public string AgentId { get; set; }
    public string AgentSecretKey { get; set; }
}
