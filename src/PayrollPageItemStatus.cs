/*
 * Statuses a payroll page item can have, from New to Rejected.
 */
namespace PublisherBackend.PayrollManagement;

public enum PayrollPageItemStatus
{
  New,
  Disapproved,
  Approved,
  Executed,
  Paid,
  Rejected
}
