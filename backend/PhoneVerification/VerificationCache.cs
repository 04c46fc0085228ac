/*
 * Keeps phone verification as a presence flag in Redis. The get handler reports whether the key
 * for a publisher and phone exists, and the delete handler removes it. VerificationCacheKeys
 * builds these keys and the channel keys checked by the channel verification query.
 */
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
        /// <summary>
        /// Both builders embed the publisher id, so one phone or customer in two publishers gets
        /// separate flags. The phone is used as given, so two spellings of one number give two
        /// keys.
        /// </summary>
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
        /// <summary>
        /// Deleting a key that is absent is not an error in Redis, so repeating the command does no
        /// harm.
        /// </summary>
        public Task Handle(DeleteVerificationCacheCommand request, CancellationToken cancellationToken) =>
            redis.GetDatabase().KeyDeleteAsync(VerificationCacheKeys.Phone(request.PublisherId, request.Phone));
    }
}
