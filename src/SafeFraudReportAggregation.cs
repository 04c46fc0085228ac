using Core.Antifraud;

namespace PublisherBackend.PayrollManagement;

/// <summary>
/// Groups fraud reports by the values of payrolls they match (customer id or destination), so that a
/// value no payroll holds, or a payroll with an empty value, takes no report.
/// </summary>
public static class SafeFraudReportAggregation
{
    public sealed class FraudReportInfoProvider
    {
        private readonly PayrollDto _payroll;

        public FraudReportInfoProvider(PayrollDto payroll)
        {
            _payroll = payroll;
        }

        public IEnumerable<string> Values => new[] { _payroll.CustomerId, _payroll.Destination }.Where(x => !string.IsNullOrEmpty(x));
    }

    /// <summary>
    /// Each value of the payrolls that has reports, with those reports.
    /// </summary>
    public static IReadOnlyDictionary<string, ICollection<FraudReport>> AggregateFraudReports(
        this IEnumerable<FraudReportInfoProvider> providers,
        IReadOnlyCollection<FraudReport> reports)
    {
        var values = providers.SelectMany(x => x.Values).ToHashSet();
        return reports
            .Where(x => values.Contains(x.Value))
            .GroupBy(x => x.Value)
            .ToDictionary(x => x.Key, x => (ICollection<FraudReport>)x.ToList());
    }
}
