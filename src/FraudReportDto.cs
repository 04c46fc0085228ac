/*
 * A plain data shape for a fraud report entry: its id, entity type, value, and creation and update
 * timestamps.
 */
using System;

using Core.Antifraud;

namespace PublisherBackend.PayrollManagement;

public class FraudReportDto
{
    public Guid Id { get; set; }
    public FraudReportEntityType Type { get; set; }
    public string Value { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
