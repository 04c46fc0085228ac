/*
 * Result of the widget link query: the link and the pending payroll Id.
 */
namespace PublisherBackend.PayrollManagement.QiwiCardKZ;

public record WidgetLinkResponse(string WidgetLink, int PendingPayrollId);
