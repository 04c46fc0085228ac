/*
 * Holds the criteria for querying payrolls: customer, status, destination, date ranges, fraud
 * levels, gateways and publisher. GetPayrollsPageRequest inherits these and adds paging and
 * sorting.
 */
using System;

using PublisherBackend.Model.Enums;

namespace PublisherBackend.PayrollManagement;

public class GetPayrollsFilters
{
    public string CustomerId { get; set; }
    public PayrollPageItemStatus? Status { get; set; }
    public string Destination { get; set; }

    public DateTime? CreatedAtFrom { get; set; }
    public DateTime? CreatedAtTo { get; set; }

    public DateTime? UpdatedAtFrom { get; set; }
    public DateTime? UpdatedAtTo { get; set; }
    
    /// <summary>
    /// GetPayrollsPageRequestValidator checks each entry against a fixed list of level names and
    /// lets blank entries through.
    /// </summary>
    public string[] FraudLevels { get; set; }

    public string[] DestinationFraudLevels { get; set; }
    /// <summary>
    /// The validator requires this only when SortBy is TotalCashback.
    /// </summary>
    public string TotalCashbackCurrency { get; set; }
    public Guid PublisherId { get; set; }
    public PayrollGateway[]? Gateways { get; set; }
}
