/*
 * Inherits every PayrollDto property unchanged and declares no members of its own.
 */
namespace PublisherBackend.PayrollManagement;

public class PayrollApprovedDto : PayrollDto
{
}
