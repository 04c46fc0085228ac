/*
 * Request for the fast payment system banks available to one publisher.
 */
using MediatR;

namespace PublisherBackend.PayrollManagement.GetFastPaymentSystemBanks;

public record Query(Guid PublisherId) : IRequest<List<ResultElement>>;
