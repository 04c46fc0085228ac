/*
 * Batch payroll operations, numbered from 1: Approve is 1, SetCommitmentStatusRejected 5.
 */
namespace PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchCreate;

public enum PayrollsOperation
{
  Approve = 1,
  Disapprove,
  Delete,
  SetCommitmentStatusPaid,
  SetCommitmentStatusRejected,
}
