// Replacement of the maker's Core.Antifraud (not available here): the fraud report read model.
namespace Core.Antifraud;

public class FraudReport
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

/// <summary>What a report's value holds; the raw SQL of the payroll module relies on 1 and 2.</summary>
public enum FraudReportEntityType
{
    Customer = 1,
    Destination = 2
}
