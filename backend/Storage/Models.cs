using System.ComponentModel.DataAnnotations.Schema;
using Core.Antifraud;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Common;

namespace PublisherBackend.Storage.Models;

/// <summary>
/// Check of a payout by an operator. Several names of the module stand for one state; they are aliases.
/// </summary>
public enum PayrollCheckStatus
{
    Unknown = 0,
    Approved = 1,
    Confirmed = Approved,
    Manual = Approved,
    Disapproved = 2,
    Denied = Disapproved,
    Declined = Disapproved,
    Canceled = Disapproved,
    HasRed = Disapproved
}

/// <summary>
/// Commitment of a payout by its gateway. Several names of the module stand for one state; they are aliases.
/// </summary>
public enum PayrollCommitmentStatus
{
    None = 0,
    Approved = 1,
    Paid = Approved,
    Committed = Approved,
    Confirmed = Approved,
    Success = Approved,
    Accepted = Approved,
    Disapproved = 2,
    NotPaid = Disapproved,
    Rejected = Disapproved,
    Declined = Disapproved,
    Canceled = Disapproved
}

public class DbPayroll : IPayroll, ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime? CheckedAt { get; set; }
    public PayrollCheckStatus? CheckStatus { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public long Amount { get; set; }
    public long Commission { get; set; }
    public long? Compensation { get; set; }
    public string Destination { get; set; } = string.Empty;
    public string? DestinationProperties { get; set; }
    public string? Properties { get; set; }
    public PayrollGateway Gateway { get; set; }
    public DateTime? ExecutedAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public PayrollCommitmentStatus? CommitmentStatus { get; set; }
    public PayrollGatewayStatus LastStatusInGateway { get; set; }
    public PayrollDocument? PayrollDocument { get; set; }

    /// <summary>What the payout takes from the customer's balance: amount plus commission.</summary>
    [NotMapped]
    public long GetTotalAmount => Amount + Commission;
}

/// <summary>The receipt a payout was made for (ByReceiptsCashback strategy).</summary>
public class PayrollDocument
{
    public Guid PayrollId { get; set; }
    public Guid DocumentId { get; set; }
    public Guid? ReceiptId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public Guid PublisherId { get; set; }
}

/// <summary>A Qiwi card (PAN) widget request waiting for its payout; unclaimed while PayrollId is null.</summary>
public class PayrollQiwiCardPanPending
{
    public int Id { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public Guid? PublisherId { get; set; }
    public Guid? PayrollId { get; set; }
}

public class DbCustomerRegistration : ISoftDeletable
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public string? PayrollDestination { get; set; }
    public string? PhoneCode { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsEmailVerified { get; set; }
    public DateTime? DeletedAt { get; set; }
}

public class DbCustomerCard
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public CustomerCardType Type { get; set; }
    public string? Number { get; set; }
}

public class DbCustomerStatistic
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public long TotalScansCount { get; set; }
    public float LastWeekAverageDayScansCount { get; set; }
    public long TotalReceiptsCount { get; set; }
    public float LastWeekAverageDayReceiptsCount { get; set; }
    public float RewardablePositionsOfTotalPercent { get; set; }
    /// <summary>JSON object of cashback totals by currency, e.g. {"RUB": 1500}.</summary>
    public string? TotalCashback { get; set; }
}

/// <summary>A fraud report on a customer id or a destination, raised on a payout (ReferenceId).</summary>
public class DbFraudReport : ISoftDeletable
{
    public Guid Id { get; set; }
    public FraudReportEntityType Type { get; set; }
    public string Value { get; set; } = string.Empty;
    public Guid ReferenceId { get; set; }
    public Guid? PublisherId { get; set; }
    /// <summary>Lower-case colour: green, yellow, red or violet.</summary>
    public string Level { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
}

/// <summary>A customer's balance in one currency, in minor units.</summary>
public class DbCustomerBalance
{
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public long Value { get; set; }
}
