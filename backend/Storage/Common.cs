using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.Storage.Common;

/// <summary>What the payroll filters read, on a stored payout or on its view with customer statistics.</summary>
public interface IPayroll
{
    string CustomerId { get; }
    string Destination { get; }
    DateTime CreatedAt { get; }
    DateTime UpdatedAt { get; }
    DateTime? CheckedAt { get; }
    DateTime? ExecutedAt { get; }
    DateTime? CommittedAt { get; }
    PayrollCheckStatus? CheckStatus { get; }
    PayrollCommitmentStatus? CommitmentStatus { get; }
    PayrollGateway Gateway { get; }
}
