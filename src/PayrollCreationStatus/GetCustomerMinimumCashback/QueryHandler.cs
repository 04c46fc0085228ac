/*
 * Works out which minimum-cashback thresholds apply to a publisher's customer and how far the
 * customer has progressed toward them. Handle returns early when the fraud-report query reports a
 * green report, or when the requested currency differs from the publisher's minimum-cashback
 * currency. Otherwise it may attach a campaigns-receipts threshold. It then finds the creation
 * time of the latest payroll in that currency not canceled in either status, and sums cashback
 * accumulated since then through MediatR. Finally it fills the general minimum and either the
 * first or the subsequent minimum, depending on whether such a payroll exists.
 */
using Core.Storage.EntityFrameworkCore;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using GetCustomerFraudReportsQuery = PublisherBackend.FraudReportManagement.Contracts.GetCustomerFraudReports.Query;
using GetAccumulatedCustomerCashbackQuery = PublisherBackend.ReceiptManagement.Contracts.GetAccumulatedCustomerCashback.Query;
using GetCustomerCampaignsReceiptsAmountQuery = PublisherBackend.ReceiptManagement.Contracts.GetCustomerCampaignsReceiptsAmount.Query;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCustomerMinimumCashback;

public class QueryHandler: IRequestHandler<Query, ResultElement>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;

    public QueryHandler(PublisherBackendDbContext backendDbContext, IConfigHubClient configHub, IMediator mediator)
    {
        _dbContext = backendDbContext;
        _configHub = configHub;
        _mediator = mediator;
    }
    
    public async Task<ResultElement> Handle(Query request, CancellationToken cancellationToken)
    {
        var response = new ResultElement();
        
        var hasGreenFraudReport = await _mediator.Send(
            new GetCustomerFraudReportsQuery(request.PublisherId, request.CustomerId),
            cancellationToken);

        // A green fraud report short-circuits everything, so neither publisher settings nor
        // payrolls are read.
        if (hasGreenFraudReport.HasGreen)
        {
            response.SetCustomerHasGreenFraudReport();
            return response;
        }

        var settings = await _configHub.GetPublisherSettings(request.PublisherId);

        // A null or empty ForCurrency skips this check. The comparison is case-sensitive, unlike
        // the lowercased payroll filter below, so "eur" against "EUR" returns the mismatch result.
        if (!string.IsNullOrEmpty(request.ForCurrency) && request.ForCurrency != settings.MinimumCashbackCurrency)
        {
            response.SetValidationCurrencyDoesNotMatchRequestCurrency();
            return response;
        }

        // Only a positive amount adds the receipts threshold. Because it is set before the
        // all-zero check below, it survives that early return.
        if (settings.MinimumCampaignsReceiptsAmount > 0)
        {
            var acceptedCampaignsReceiptsAmount = await _mediator.Send(
                new GetCustomerCampaignsReceiptsAmountQuery(request.PublisherId, request.CustomerId), cancellationToken);

            response.MinimumCampaignsReceiptsAmount = 
                new MinimumCampaignsReceiptsAmount(settings.MinimumCampaignsReceiptsAmount, acceptedCampaignsReceiptsAmount);
        }
        
        // With all three cashback minimums at zero, no payroll or cashback query runs and the
        // response carries at most the receipts entry.
        if (settings.MinimumCashbackAmount == 0 && 
            settings.MinimumFirstCashbackAmount == 0 && 
            settings.MinimumSubsequentCashbackAmount == 0)
        {
            return response;
        }

        // Soft-deleted payrolls and those canceled in either status are excluded, and currency is
        // matched case-insensitively. With no match, the result is default(DateTime), which later
        // steps treat as "no earlier payroll".
        var lastCashbackDate = await _dbContext.Payrolls
            .AsNoTracking()
            .NotDeleted()
            .Where(c => c.PublisherId == request.PublisherId 
                        && c.CustomerId == request.CustomerId
                        && c.CommitmentStatus != PayrollCommitmentStatus.Canceled
                        && c.CheckStatus != PayrollCheckStatus.Canceled)
            .Where(c => c.Currency.ToLower() == settings.MinimumCashbackCurrency.ToLower())
            .OrderByDescending(c => c.CreatedAt)
            .Select(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
            

        // A default date becomes a null FromDate, so cashback is summed without a lower bound.
        // Otherwise the sum starts from the latest payroll's CreatedAt.
        var accumulatedCashback = await _mediator.Send(new GetAccumulatedCustomerCashbackQuery(
            request.PublisherId,
            request.CustomerId,
            settings.MinimumCashbackCurrency)
        {
            FromDate = lastCashbackDate == default ? null : lastCashbackDate,
        }, cancellationToken);

        // The general minimum applies whether or not the customer has an earlier payroll.
        if (settings.MinimumCashbackAmount > 0)
        {
            response.MinimumCashbackAmount =
                new MinimumCashbackAmount(settings.MinimumCashbackAmount, 
                    settings.MinimumCashbackCurrency, 
                    accumulatedCashback);
        }

        // The first and subsequent minimums are mutually exclusive. For example, with first = 10,
        // subsequent = 20 and no earlier payroll, only a threshold of 10 is set.
        if (lastCashbackDate == default && settings.MinimumFirstCashbackAmount > 0)
        {
            response.MinimumFirstCashbackAmount =
                new MinimumCashbackAmount(settings.MinimumFirstCashbackAmount, 
                    settings.MinimumCashbackCurrency, 
                    accumulatedCashback);
            
        }

        // Set only once an earlier payroll exists, comparing its threshold against cashback
        // accumulated since that payroll.
        if (lastCashbackDate != default && settings.MinimumSubsequentCashbackAmount > 0)
        {
            response.MinimumSubsequentCashbackAmount =
                new MinimumCashbackAmount(settings.MinimumSubsequentCashbackAmount, 
                    settings.MinimumCashbackCurrency, 
                    accumulatedCashback);
        }
            
        return response;
    }
}
