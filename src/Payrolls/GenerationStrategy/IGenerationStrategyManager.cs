/*
 * Asynchronously resolves which payroll generation strategy to use for a publisher and currency.
 */
using PublisherBackend.PayrollManagement.Currency;

namespace PublisherBackend.PayrollManagement.Payrolls.GenerationStrategy;

public interface IGenerationStrategyManager
{
  Task<IPayrollGenerationStrategy> GetStrategyAsync(Guid publisherId, string currency);
}
