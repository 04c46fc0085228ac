/*
 * Marker exception with no custom members for an invalid payroll commitment status.
 */
namespace PublisherBackend.PayrollManagement.Exceptions;

public class InvalidPayrollCommitmentStatusException: Exception
{
}
