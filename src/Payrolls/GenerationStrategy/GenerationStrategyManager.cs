/*
 * Resolves a payroll generation strategy for one currency, building strategy objects from a
 * publisher's config hub setting and caching them by currency. On a cache miss the whole map is
 * rebuilt for the given publisher and replaces the old one. If the configured list has no entry
 * for the requested currency, an entry naming the configured default strategy is appended. Every
 * strategy built shares the manager's mediator, database context and validators.
 */
using MediatR;
using Microsoft.Extensions.Options;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.PayrollManagement.Currency;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Storage;

namespace PublisherBackend.PayrollManagement.Payrolls.GenerationStrategy;

public sealed class GenerationStrategyManager : IGenerationStrategyManager
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IEnumerable<IPayrollAmountForGatewayValidator> _validators;
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;
    private readonly string _defaultStrategy;

    /// <summary>
    /// Currency-to-strategy cache, replaced wholesale rather than merged on each miss.
    /// </summary>
    private Dictionary<string, IPayrollGenerationStrategy> _strategies = new();

    public GenerationStrategyManager(
        PublisherBackendDbContext dbContext,
        IEnumerable<IPayrollAmountForGatewayValidator> validators,
        IMediator mediator,
        IConfigHubClient configHub,
        IOptions<PayrollCommonOptions> options)
    {
        _dbContext = dbContext;
        _validators = validators;
        _mediator = mediator;
        _configHub = configHub;
        _defaultStrategy = options.Value.DefaultPayrollGenerateStrategy;
    }

    public async Task<IPayrollGenerationStrategy?> GetStrategyAsync(Guid publisherId, string currency)
    {
        // A hit depends on the currency alone; the publisher id is not part of the key.
        if (_strategies.TryGetValue(currency, out var strategy))
        {
            return strategy;
        }
        
        // Example: config lists only USD; a first USD call caches {USD}, and a later EUR call
        // rebuilds to {USD, EUR with the default strategy}.
        _strategies = await CreatePayrollsGenerationStrategies(publisherId, currency);
        return _strategies.TryGetValue(currency, out var newStrategy)
            ? newStrategy
            : null;
    }

    private async Task<Dictionary<string, IPayrollGenerationStrategy>> CreatePayrollsGenerationStrategies(
        Guid publisherId,
        string requiredCurrency)
    {
        var result = new Dictionary<string, IPayrollGenerationStrategy>();
        var strategies = await _configHub.GetValue<List<GenerateStrategy>>("payrollManagement.payrollGenerateStrategy", publisherId, false);
        // A missing config value becomes an empty list, so the default entry below gets added.
        strategies ??= new List<GenerateStrategy>();

        // Appends a default entry whenever no configured entry matches the requested currency,
        // including when the list is empty.
        if (strategies.Any() is false|| strategies?.FirstOrDefault(s => s.Currency == requiredCurrency) is null)
        {
            strategies.Add(new GenerateStrategy(requiredCurrency, _defaultStrategy));
        }

        foreach (var strategy in strategies)
        {
            // An unknown strategy name throws ArgumentException, which aborts the rebuild before
            // the cache is reassigned, so the previous map stays in place.
            IPayrollGenerationStrategy strategyInstance = strategy.Strategy switch
            {
                "DefaultPayrollGenerationStrategy" => new DefaultPayrollGenerationStrategy(_mediator, strategy.Currency, _dbContext, _validators),
                "CymelioPayrollGenerationStrategy" => new CymelioPayrollGenerationStrategy(_mediator, strategy.Currency, _dbContext, _validators),
                "DaltarenPayrollGenerationStrategy" => new DaltarenPayrollGenerationStrategy(_mediator, strategy.Currency, _dbContext, _validators),
                "ByReceiptsCashbackPayrollGenerationStrategy" => new ByReceiptsCashbackPayrollGenerationStrategy(_mediator, strategy.Currency, _dbContext, _validators),
                _ => throw new ArgumentException($"No handler registered for currency \"{strategy.Currency}\" for publisher '{publisherId}'.")
            };
            // TryAdd keeps the first entry per currency, so later duplicates in the config are
            // ignored.
            result.TryAdd(strategy.Currency, strategyInstance);
        }

        return result;
    }
}
