using Core.RedisStorage;
using MediatR;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.PhoneVerification.Contracts
{
    /// <summary>Whether the phone passed its verification challenge (a flag in Redis).</summary>
    public sealed record GetVerificationCacheQuery(Guid PublisherId, string Phone) : IRequest<bool>;

    public sealed record DeleteVerificationCacheCommand(string Phone, Guid PublisherId) : IRequest;

    public static class VerificationCacheKeys
    {
        public static string Phone(Guid publisherId, string phone) => $"phone-verification.{publisherId}.{phone}";

        public static string Channel(Guid publisherId, string customerId, CustomerCommunicationType type) =>
            $"channel-verification.{publisherId}.{customerId}.{type}";
    }

    public sealed class GetVerificationCacheQueryHandler(IRedisDatabaseProvider redis) : IRequestHandler<GetVerificationCacheQuery, bool>
    {
        public Task<bool> Handle(GetVerificationCacheQuery request, CancellationToken cancellationToken) =>
            redis.GetDatabase().KeyExistsAsync(VerificationCacheKeys.Phone(request.PublisherId, request.Phone));
    }

    public sealed class DeleteVerificationCacheCommandHandler(IRedisDatabaseProvider redis) : IRequestHandler<DeleteVerificationCacheCommand>
    {
        public Task Handle(DeleteVerificationCacheCommand request, CancellationToken cancellationToken) =>
            redis.GetDatabase().KeyDeleteAsync(VerificationCacheKeys.Phone(request.PublisherId, request.Phone));
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache.Get
{
    using PublisherBackend.PhoneVerification.Contracts;

    /// <summary>Whether the customer verified the channel for the current action (a flag in Redis).</summary>
    public sealed record Query(Guid PublisherId, string CustomerId, CustomerCommunicationType Type) : IRequest<bool>;

    public sealed class QueryHandler(IRedisDatabaseProvider redis) : IRequestHandler<Query, bool>
    {
        public Task<bool> Handle(Query request, CancellationToken cancellationToken) =>
            redis.GetDatabase().KeyExistsAsync(VerificationCacheKeys.Channel(request.PublisherId, request.CustomerId, request.Type));
    }
}

namespace PublisherBackend.CustomerCommunications.Contracts.HasCustomerConfirmedCommunication
{
    /// <summary>Whether the customer confirmed the communication; answered by the customer communications service.</summary>
    public sealed record Query(Guid PublisherId, string CustomerId, CustomerCommunicationType Type) : IRequest<bool>;
}
