using Core.RedisStorage;
using MediatR;
using PublisherBackend.Model.Enums;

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
