/*
 * Answers balance questions through MediatR. GetReal passes the query straight to
 * ICustomerBalanceCalculator, whose per-currency answer does not depend on GatewayGroup.
 * GenerateBalanceUpdatedEvent reads one currency's stored row itself and publishes its value on
 * the bus as a CustomerBalanceUpdatedEvent.
 */
using Core.RabbitMqTransport;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Storage;

namespace PublisherBackend.CustomerManagement.Contracts.Balance
{
    /// <summary>The customer's stored balances by currency, in minor units.</summary>
    public static class GetReal
    {
        public sealed record Query(string CustomerId, Guid PublisherId, bool GatewayGroup) : IRequest<IReadOnlyDictionary<string, long>>;

        public sealed class QueryHandler(ICustomerBalanceCalculator calculator) : IRequestHandler<Query, IReadOnlyDictionary<string, long>>
        {
            /// <summary>
            /// The calculator's dictionary is returned as its read-only interface; a customer with
            /// no balance rows gets an empty one.
            /// </summary>
            public async Task<IReadOnlyDictionary<string, long>> Handle(Query request, CancellationToken cancellationToken) =>
                await calculator.GetCustomerBalance(request.CustomerId, request.PublisherId, request.GatewayGroup);
        }
    }
}

namespace PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent
{
    /// <summary>Publishes the customer's current balance in one currency for the services that show it.</summary>
    public sealed record Command(Guid PublisherId, string CustomerId, string Currency) : IRequest;

    public sealed class CommandHandler(PublisherBackendDbContext dbContext, IBusPublisher<CustomerBalanceUpdatedEvent> publisher)
        : IRequestHandler<Command>
    {
        public async Task Handle(Command request, CancellationToken cancellationToken)
        {
            // The untracked projection reads the value as stored, so changes made through
            // IncrementCustomerBalance show up here only after the caller's SaveChangesAsync. With
            // no row for the currency, FirstOrDefaultAsync yields 0, and that 0 is published.
            var balance = await dbContext.CustomerBalances
                .AsNoTracking()
                .Where(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId && x.Currency == request.Currency)
                .Select(x => x.Value)
                .FirstOrDefaultAsync(cancellationToken);
            await publisher.Publish(new CustomerBalanceUpdatedEvent(request.PublisherId, request.CustomerId, request.Currency, balance));
        }
    }
}
