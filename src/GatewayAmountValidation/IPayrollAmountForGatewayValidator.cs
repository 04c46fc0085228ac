/*
 * A FluentValidation payroll validator that also answers asynchronously whether a destination and
 * amount are available to use.
 */
using FluentValidation;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.GatewayAmountValidation;

public interface IPayrollAmountForGatewayValidator : IValidator<DbPayroll>
{
  Task<bool> IsAvailableToUse(string destination, long amount, CancellationToken ct);
}
