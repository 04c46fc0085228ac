/*
 * Nests a BatchSize setting one level deep. Because it is a uint, it cannot hold negatives.
 */
namespace PublisherBackend.PayrollManagement;

public class PayrollManagementOptions
{
    public PayrollsAsyncStatusChangeOptions PayrollsAsyncStatusChangeOptions { get; set; }
}

public class PayrollsAsyncStatusChangeOptions
{
    public uint BatchSize { get; set; }
}
