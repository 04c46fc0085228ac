// Stand-in for the Platform services (not available here): campaign tracks, receipt documents and the
// Russian Standard card validator answer from "platform" of the publisher's section in the stand-in data
// file (tracks with customerId, currency and createdAt; documents; validation results by customer).
using MediatR;
using Platform.Campaign.Management.Contracts.TracksForPublisher;
using GetByIds = Platform.Receipts.Contracts.Universal.GetByIds;
using GetTracksPage = Platform.Campaign.Management.Contracts.TracksForPublisher.GetTracksPage;
using GetValidationResultList = Platform.RusskiyStandartCardValidator.Contracts.GetValidationResultList;

namespace Services;

public sealed class PlatformStandIn(StubData data) :
    IRequestHandler<GetTracksPage.Query, GetTracksPage.Result>,
    IRequestHandler<GetValidationResultList.Query, IEnumerable<GetValidationResultList.ValidationResultItem>>
{
    public Task<GetTracksPage.Result> Handle(GetTracksPage.Query request, CancellationToken ct)
    {
        var tracks = data.Items(request.PublisherId, "platform.tracks")
            .Where(x => x.Value<string>("customerId") == request.CustomerId
                        && x.Value<string>("currency") == request.Currency
                        && x.Value<DateTime>("createdAt") >= request.CutoffDate)
            .ToList();
        var page = tracks
            .Skip((int)request.Page * request.PageCount)
            .Take(request.PageCount)
            .Select(x => x.ToObject<Track>()!)
            .ToList();
        return Task.FromResult(new GetTracksPage.Result(page, request.SkipTotalCount ? null : tracks.Count));
    }

    public Task<IEnumerable<GetValidationResultList.ValidationResultItem>> Handle(GetValidationResultList.Query request, CancellationToken ct) =>
        Task.FromResult<IEnumerable<GetValidationResultList.ValidationResultItem>>(data
            .Items(request.PublisherId, "platform.validationResults")
            .Where(x => x.Value<string>("customerId") == request.CustomerId)
            .Select(x => x.ToObject<GetValidationResultList.ValidationResultItem>()!)
            .Where(x => request.DocumentIds.Contains(x.DocumentId))
            .ToList());
}

/// <summary>Documents are kept by the platform, not per publisher: "platform.documents" of any section.</summary>
public sealed class ReceiptDocumentsStandIn(StubData data) : IRequestHandler<GetByIds.Query, IEnumerable<GetByIds.Document>>
{
    public Task<IEnumerable<GetByIds.Document>> Handle(GetByIds.Query request, CancellationToken ct) =>
        Task.FromResult<IEnumerable<GetByIds.Document>>(data.ItemsOfAll("platform.documents")
            .Select(x => x.ToObject<GetByIds.Document>()!)
            .Where(x => request.Ids.Contains(x.Id))
            .DistinctBy(x => x.Id)
            .ToList());
}
