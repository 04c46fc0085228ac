/*
 * Holds one payout together with its customer's receipt and cashback figures in a single flat row.
 * It only carries values, so every figure is whatever the reading query put in it. Because it
 * implements IPayroll, code written against that interface also accepts these rows.
 */
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Common;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage.Views;

/// <summary>A payout with its customer's statistics; keyless, read by projection or raw SQL, no table.</summary>
public class PayrollWithCustomerStatistic : IPayroll
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? CheckedAt { get; set; }
    public PayrollCheckStatus? CheckStatus { get; set; }
    /// <summary>
    /// CustomerId, Currency and Destination start as empty strings, not null, so a row that leaves
    /// them unset still gives non-null text.
    /// </summary>
    public string CustomerId { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public long Amount { get; set; }
    public long Commission { get; set; }
    public long? Compensation { get; set; }
    public string Destination { get; set; } = string.Empty;
    public DateTime? ExecutedAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public PayrollCommitmentStatus? CommitmentStatus { get; set; }
    public PayrollGateway Gateway { get; set; }
    public PayrollGatewayStatus LastStatusInGateway { get; set; }
    public long TotalReceiptsCount { get; set; }
    public float LastWeekAverageDayReceiptsCount { get; set; }
    public float RewardablePositionsOfTotalPercent { get; set; }
    public string? TotalCashback { get; set; }
}
