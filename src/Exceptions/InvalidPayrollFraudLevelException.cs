/*
 * Exception for an invalid payroll fraud level; its constructor passes the message on to
 * Exception.
 */
namespace PublisherBackend.PayrollManagement.Exceptions;

public class InvalidPayrollFraudLevelException: Exception
{
    public InvalidPayrollFraudLevelException(string message): base(message)
    {
    }
}
