/*
 * Holds a single string setting naming the default payroll generate strategy.
 */
namespace PublisherBackend.PayrollManagement;

public class PayrollCommonOptions
{
    public string DefaultPayrollGenerateStrategy { get; set; }
}
