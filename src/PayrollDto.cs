/*
 * Carries a payroll's identifiers, amounts, timestamps, statuses, gateway data, fraud reports and
 * customer statistics as one object of settable properties. The approved and created types inherit
 * it unchanged.
 */
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Models;
using Core.Antifraud;

namespace PublisherBackend.PayrollManagement;

public class PayrollDto
{
    public Guid Id { get; set; }
    public Guid PublisherId { get; set; }
    public string CustomerId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public PayrollPageItemStatus Status { get; set; }
    public string Destination { get; set; }
    public string Currency { get; set; }
    public long Amount { get; set; }
    public long Commission { get; set; }
    /// <summary>
    /// Compensation and the check, execution and commit fields are nullable and can stay unset,
    /// whereas the non-nullable CreatedAt and UpdatedAt default to DateTime.MinValue.
    /// </summary>
    public long? Compensation { get; set; }
    public DateTime? CheckedAt { get; set; }
    public PayrollCheckStatus? CheckStatus { get; set; }
    public DateTime? ExecutedAt { get; set; }
    public DateTime? CommittedAt { get; set; }
    public PayrollCommitmentStatus? CommitmentStatus { get; set; }
    public ICollection<FraudReport> FraudReports { get; set; }
    public CustomerStatistics CustomerStatistics { get; set; }
    public PayrollGateway Gateway { get; set; }
    public PayrollGatewayStatus LastStatusInGateway { get; set; }
}
