/*
 * Holds three customer permission flags for payroll management; ConfigPath names the configuration
 * key they belong under.
 */
namespace PublisherBackend.PayrollManagement.Options;

public class CustomerPermissionsConfig
{
    public const string ConfigPath = "payrollManagement.customerPermissions";

    public bool UsePhoneVerification { get; set; }

    public bool IsEmailVerificationRequired { get; set; }

    public bool NeedActionVerificationForCommunication { get; set; }
}
