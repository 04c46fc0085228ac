/*
 * Holds an account status and tells whether it is satisfied.
 */
namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.GetAdditionalRequirements.SolarStaff;

public sealed record CustomerAccountStatus(string Status)
{
    /// <summary>
    /// Exact, case-sensitive match; null gives false.
    /// </summary>
    public bool IsSatisfied => Status is "Verified";
}
