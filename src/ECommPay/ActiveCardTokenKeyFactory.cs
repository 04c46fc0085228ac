/*
 * Builds the storage key for one customer's active card token, scoped first by publisher and then
 * by customer id.
 */
using System;

namespace PublisherBackend.PayrollManagement.ECommPay;

public static class ActiveCardTokenKeyFactory
{
    private const string KeyTemplate = "payrolls.ecommpay.active-card-token.{0}.{1}";

    public static string Get(Guid publisherId, string customerId) =>
        string.Format(KeyTemplate, publisherId, customerId);
}
