/*
 * Partial payroll update: each one-argument constructor sets one status and leaves the other null,
 * and the parameterless constructor sets neither.
 */
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement;

public class PayrollUpdateRequest
{
    public PayrollCheckStatus? CheckStatus { get; set; }
    public PayrollCommitmentStatus? CommitmentStatus { get; set; }

    public PayrollUpdateRequest()
    {
    }

    public PayrollUpdateRequest(PayrollCheckStatus checkStatus)
    {
        CheckStatus = checkStatus;
    }

    public PayrollUpdateRequest(PayrollCommitmentStatus commitmentStatus)
    {
        CommitmentStatus = commitmentStatus;
    }
}
