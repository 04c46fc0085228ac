/*
 * Asynchronously looks up a customer's phone within one publisher.
 */
namespace PublisherBackend.PayrollManagement;

public interface ICustomerPhoneRetriever
{
  Task<CustomerPhone> GetPhoneForCustomerId(string customerId, Guid publisherId, CancellationToken cancellationToken = default);
}
