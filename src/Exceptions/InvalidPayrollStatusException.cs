/*
 * Marker exception with no custom members for an invalid payroll status.
 */
namespace PublisherBackend.PayrollManagement.Exceptions;

public class InvalidPayrollStatusException : Exception
{
}
