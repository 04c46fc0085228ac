/*
 * Builds one payroll per receipt document that earned cashback for a customer, rather than one
 * payroll for the whole balance. It pages through the customer's tracks since a cutoff 15 days
 * ago, sums the positive cashback per document from both whole-receipt and per-item entries, then
 * loads those documents and their card validation results through the mediator. A payroll is made
 * only for a document that has no PayrollDocument for this publisher yet, was returned by the
 * document query, and has a validation result with an FCheck. Each payroll records receipt details
 * as JSON and links to its document through a PayrollDocument, which later runs use to skip it.
 */
using System.Collections.Immutable;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Platform.Campaign.Management.Contracts.TracksForPublisher;
using Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksPage;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Model.Enums;
using PublisherBackend.Platform.Contracts.Receipt;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Currency
{
    public sealed class ByReceiptsCashbackPayrollGenerationStrategy : PayrollGenerationStrategyBase
    {
        private readonly IMediator _mediator;

        public ByReceiptsCashbackPayrollGenerationStrategy(
            IMediator mediator,
            string currency,
            PublisherBackendDbContext dbContext,
            IEnumerable<IPayrollAmountForGatewayValidator> gatewayAmountValidators)
            : base(currency, dbContext, gatewayAmountValidators)
        {
            _mediator = mediator;
        }

        protected override async Task<IReadOnlyCollection<DbPayroll>?> GeneratePayrollInner(
            string customerId,
            Guid publisherId,
            PayrollGateway gateway,
            KeyValuePair<string, long> balance)
        {
            // Custom destination from the customer's non-deleted registration;
            // SingleOrDefaultAsync throws if more than one registration matches, and a null or
            // empty value falls back to the customer id.
            var destination = await DbContext.CustomerRegistrations
                .NotDeleted()
                .Where(x => x.PublisherId == publisherId)
                .Where(x => x.CustomerId == customerId)
                .Select(x => x.PayrollDestination)
                .SingleOrDefaultAsync();

            if (string.IsNullOrEmpty(destination))
            {
                destination = customerId;
            }

            // Computed once in UTC and passed as CutoffDate to every page request, so all pages
            // share the same bound.
            var cutoffDate = DateTime.UtcNow.AddDays(-15);

            var tracks = new List<Track>(100);
            var page = 0u;
            const int pageSize = 100;
            int pageItemsCount;
            // Requests pages from 0 until one returns fewer than 100 items; for 230 tracks, pages
            // 0, 1 and 2 return 100, 100 and 30, while for exactly 200 a fourth request returns 0
            // and ends the loop.
            do
            {
                var tracksPage = await _mediator.Send(new Query
                {
                    PublisherId = publisherId,
                    CustomerId = customerId,
                    Currency = "RUB",
                    CutoffDate = cutoffDate,
                    SkipTotalCount = true,
                    Page = page,
                    PageCount = pageSize
                });
                tracks.AddRange(tracksPage.Items);
                pageItemsCount = tracksPage.Items.Count;
                page++;
            } while (pageItemsCount == pageSize);
            
            // Receipt-level cashback entries; entries with zero or negative cashback are dropped.
            var cashbackForReceipt = tracks
                .SelectMany(x => x.TrackReceipts)
                .Where(x => x.Cashback > 0)
                .Select(x => new { x.DocumentId, Cashback = x.Cashback })
                .ToArray();
            
            // Item-level entries keep Position so the matching document items can be found for
            // CashbackAmount below.
            var cashbackForReceiptItems = tracks
                .SelectMany(x => x.TrackReceiptItems)
                .Where(x => x.Cashback > 0)
                .Select(x => new { x.DocumentId, x.Position, Cashback = x.Cashback })
                .ToArray();

            // Total cashback per document from both sources; receipt cashback 50 plus item
            // cashback 20 and 30 for one document gives 100.
            var cashbackByReceipts =
                cashbackForReceipt
                    .Concat(cashbackForReceiptItems.Select(x => new { x.DocumentId, x.Cashback }))
                    .GroupBy(x => x.DocumentId)
                    .ToImmutableDictionary(x => x.Key, x => x.Sum(y => y.Cashback));

            // Positions with cashback per document; a document with only receipt-level cashback
            // has no entry here.
            var cashbackItemsByReceipts =
                cashbackForReceiptItems
                    .GroupBy(x => x.DocumentId)
                    .ToImmutableDictionary(x => x.Key, x => x.Select(y => y.Position).ToImmutableHashSet());

            var documentsIds = cashbackByReceipts.Keys.Distinct().ToArray();

            var documents = await _mediator.Send(new global::Platform.Receipts.Contracts.Universal.GetByIds.Query(documentsIds));

            // Keyed by document id and holding only documents whose validation result has a
            // non-null FCheck.
            var receiptsValidationResultsLookup = await GetValidationResults(
                customerId,
                publisherId,
                documentsIds);

            // Item totals are keyed by their zero-based index in Items, and those keys are
            // compared with track item Position values; ToImmutableDictionary throws if two
            // documents share an Id.
            var documentPropertiesLookup = documents
                .Select(x => new
                {
                    x.Id,
                    x.CreatedAt,
                    x.Total,
                    Items = x.Items
                        .Select((item, index) => new { item, index })
                        .ToImmutableDictionary(y => y.index, y => y.item.Total)
                })
                .ToImmutableDictionary(x => x.Id, x => x);

            var newPayrolls = new List<DbPayroll>();

            foreach (var (documentId, cashback) in cashbackByReceipts)
            {
                // One query per document; any PayrollDocument of this publisher whose ReceiptId or
                // DocumentId equals the document id counts as an earlier payroll.
                var isPayrollNotCreated = await DbContext.PayrollDocuments
                    .Where(x => x.PublisherId == publisherId)
                    .FirstOrDefaultAsync(x => x.ReceiptId == documentId || x.DocumentId == documentId) is null;

                // A document missing from either lookup is skipped with no payroll and no error.
                if (isPayrollNotCreated &&
                    documentPropertiesLookup.ContainsKey(documentId) &&
                    receiptsValidationResultsLookup.ContainsKey(documentId))
                {
                    var newPayrollId = Guid.NewGuid();

                    var payroll = new DbPayroll
                    {
                        Id = newPayrollId,
                        PublisherId = publisherId,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        CustomerId = customerId,
                        Currency = Currency,
                        Gateway = gateway,
                        Amount = cashback,
                        Destination = destination,
                        DestinationProperties = JsonConvert.SerializeObject(new
                        {
                            documentPropertiesLookup[documentId].CreatedAt,
                            documentPropertiesLookup[documentId].Total,
                            CashbackAmount = documentPropertiesLookup[documentId].Items
                                .Where(item => cashbackItemsByReceipts.GetValueOrDefault(documentId)?.Contains(item.Key) == true)
                                .Sum(x => x.Value),
                            FCheck = receiptsValidationResultsLookup[documentId].RusskiyStandartCard.FCheck
                        }),
                        PayrollDocument = new PayrollDocument
                        {
                            DocumentId = documentId,
                            ReceiptId = documentId,
                            PayrollId = newPayrollId,
                            CreatedAt = DateTimeOffset.UtcNow,
                            PublisherId = publisherId,
                        },
                    };

                    newPayrolls.Add(payroll);
                }
            }

            // Returns an empty list, not null, when nothing qualifies.
            return newPayrolls;
        }

        /// <summary>
        /// Drops results whose ValidationResult or its FCheck is null, which the null-forgiving
        /// operator below relies on; ToDictionary throws if two results share a DocumentId.
        /// </summary>
        private async Task<Dictionary<Guid, ReceiptValidator>> GetValidationResults(
            string customerId,
            Guid publisherId,
            ICollection<Guid> documentIds)
        {
            return (await _mediator.Send(new global::Platform.RusskiyStandartCardValidator.Contracts.GetValidationResultList.Query(
                    publisherId,
                    customerId,
                    documentIds.ToArray())))
                .Where(x => x.ValidationResult?.FCheck is not null)
                .ToDictionary(
                    validationResult => validationResult.DocumentId,
                    validationResult => new ReceiptValidator
                    {
                        RusskiyStandartCard = new RusskiyStandartValidationResult
                        {
                            IsValid = validationResult.ValidationResult!.IsValid,
                            FCheck = validationResult.ValidationResult.FCheck,
                        },
                    });
        }
    }
}
