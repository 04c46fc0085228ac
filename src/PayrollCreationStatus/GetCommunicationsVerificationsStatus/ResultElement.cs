/*
 * Response of the verification-status query: one VerificationInfo for email and one for phone.
 */
using PublisherBackend.PayrollManagement.Contracts;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCommunicationsVerificationsStatus;

public class ResultElement
{
    public VerificationInfo Email { get; set; }

    public VerificationInfo Phone { get; set; }
}
