/*
 * Carries a nullable amount, so a request can omit it and leave it null.
 */
namespace PublisherBackend.PayrollManagement;

public class PayrollReleaseRequest
{
    public long? Amount { get; set; }
}
