/*
 * Marker exception with no custom members for a payroll that was not found.
 */
namespace PublisherBackend.PayrollManagement.Exceptions;

public class PayrollNotFoundException: Exception
{
}
