/*
 * Identifies one payroll by its publisher and payroll ids.
 */
namespace PublisherBackend.PayrollManagement.Payroll.Get;

public sealed record Query(Guid PublisherId, Guid PayrollId) : IRequest<PayrollDto>;
