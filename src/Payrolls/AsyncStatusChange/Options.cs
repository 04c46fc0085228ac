/*
 * Holds one unsigned batch size setting for asynchronous payroll status changes.
 */
namespace PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange;

public class Options
{
	public uint BatchSize { get; set; }
}
