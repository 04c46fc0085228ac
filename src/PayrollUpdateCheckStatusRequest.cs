/*
 * Carries the payroll operation whose check status is to be updated.
 */
using PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchCreate;

namespace PublisherBackend.PayrollManagement;

public class PayrollUpdateCheckStatusRequest
{
    public PayrollsOperation Operation { get; set; }
}
