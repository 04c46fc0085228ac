/*
 * Contract for a per-currency strategy that turns a customer's balance entry, publisher and
 * gateway into payroll records, where the returned task may be null.
 */
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Currency;

public interface IPayrollGenerationStrategy
{
  string Currency { get; }

  Task<IReadOnlyCollection<DbPayroll>>? GeneratePayroll(string customerId, Guid publisherId, PayrollGateway gateway,
    KeyValuePair<string, long> balance);
}
