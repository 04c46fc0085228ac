namespace PublisherBackend.PayrollManagement.Contracts;

/// <summary>
/// Whether a verification is required and, only when it is, whether the customer has passed it.
/// </summary>
public class VerificationInfo
{
    public VerificationInfo(bool isVerificationRequired)
    {
        IsVerificationRequired = isVerificationRequired;
    }

    public bool IsVerificationRequired { get; }

    public bool? IsSatisfied { get; set; }
}
