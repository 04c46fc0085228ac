/*
 * Contract for payroll operations, each scoped to a publisher id. It covers creating payrolls from
 * a mobile request, paged reads and counting with filters, single and bulk updates and deletes,
 * releasing a payroll with an optional amount, and listing a customer's gateways per currency.
 * Bulk calls take both ids and filters and report total and affected counts.
 */
using Core.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement;

public interface IPayrollsManager
{
  Task<PayrollDto> UpdateEntityByRequest(DbPayroll entity, PayrollUpdateRequest request, Guid publisherId);

  Task<PayrollDto> CreatePayrollAsync(
    MobilePayrollCreationRequest request,
    Guid publisherId,
    CancellationToken ct = default);

  Task<IReadOnlyCollectionDto<PayrollDto>> Get(GetPayrollsPageRequest request, Guid publisherId);

  Task<PayrollDto> Update(Guid id, PayrollUpdateRequest request, Guid publisherId);

  Task<TotalAndAffectedCounts> BulkUpdate(IEnumerable<Guid> ids, GetPayrollsFilters filter, PayrollUpdateRequest request,
    Guid publisherId);

  Task Delete(Guid id, Guid publisherId);

  Task<TotalAndAffectedCounts> BulkDelete(ICollection<Guid> ids, GetPayrollsFilters filter, Guid publisherId);

  Task ReleaseAsync(Guid payrollId, long? amount, Guid publisherId);

  Task<int> Count(GetPayrollsFilters request, Guid publisherId);

  Task<IReadOnlyCollectionDto<PayrollGatewayForCurrency>> GetAvailableGateways(string customerId, Guid publisherId);
}
