/*
 * Pairs a currency string with a strategy string; the parameterless constructor leaves both null
 * until set.
 */
namespace PublisherBackend.PayrollManagement;

public class GenerateStrategy
{
    public string Currency { get; set; }
    public string Strategy { get; set; }

    public GenerateStrategy()
    {
    }

    public GenerateStrategy(string currency, string strategy)
    {
        Currency = currency;
        Strategy = strategy;
    }
}
