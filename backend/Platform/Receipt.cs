namespace PublisherBackend.Platform.Contracts.Receipt;

/// <summary>Validation results of a receipt, by validator.</summary>
public class ReceiptValidator
{
    public RusskiyStandartValidationResult? RusskiyStandartCard { get; set; }
}

public class RusskiyStandartValidationResult
{
    public bool IsValid { get; set; }
    public string? FCheck { get; set; }
}
