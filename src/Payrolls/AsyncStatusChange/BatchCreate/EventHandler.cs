/*
 * Splits a filtered bulk payroll status change into batches of payroll ids. EventHandler consumes
 * EventIn, scopes the filters to the event's publisher and builds an id-only query. It then reads
 * the batch size from the config hub and publishes one BatchHandle.EventOut per batch through
 * MediatR. EventOutValidator holds the filter rules for EventOut.
 */
using FluentValidation;

using MediatR;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Internal;

using Core.RabbitMqTransport;
using Core.Storage.EntityFrameworkCore;

using PublisherBackend.ConfigHub.Client;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Storage;

namespace PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchCreate;

/// <summary>
/// Filters, Operation and PublisherId are set once in the constructor; EventIn and EventOut differ
/// only in type.
/// </summary>
public abstract class Event : INotification
{
	public GetPayrollsFilters Filters     { get; }
	public PayrollsOperation  Operation   { get; }
	public Guid              PublisherId { get; }

	protected Event(GetPayrollsFilters filters, PayrollsOperation operation, Guid publisherId)
	{
		Filters     = filters;
		Operation   = operation;
		PublisherId = publisherId;
	}
}

public sealed class EventIn : Event
{
	public EventIn(GetPayrollsFilters filters, PayrollsOperation operation, Guid publisherId) : base(filters, operation, publisherId) { }
}

public sealed class EventOut : Event
{
	public EventOut(GetPayrollsFilters filters, PayrollsOperation operation, Guid publisherId) : base(filters, operation, publisherId) { }

	// ReSharper disable once UnusedType.Global
	public sealed class EventOutValidator : AbstractValidator<EventOut>
	{
		public EventOutValidator()
		{
			RuleFor(c => c.Operation).IsInEnum();
			RuleFor(c => c.Filters).NotNull();
			// A null or zero-length FraudLevels array fails this rule, but an array of empty
			// strings passes it.
			RuleFor(c => c.Filters.FraudLevels).Must(c => c is {Length: > 0}).WithMessage("FraudLevels must not be empty");

			// Together the two branches pass only when the Created pair or the Updated pair has
			// both ends set. For example, CreatedAtFrom alone plus both Updated dates passes,
			// while CreatedAtFrom plus UpdatedAtTo fails.
			When(c => !c.Filters.CreatedAtFrom.HasValue || !c.Filters.CreatedAtTo.HasValue,
				 () => RuleFor(c => c.Filters)
						  .Must(c => c.UpdatedAtFrom.HasValue && c.UpdatedAtTo.HasValue)
						  .WithMessage("At least one pair of dates (Created/Updated) must be set"))
			   .Otherwise(() => RuleFor(c => c.Filters)
								   .Must(c => c.CreatedAtFrom.HasValue && c.CreatedAtTo.HasValue)
								   .WithMessage("At least one pair of dates (Created/Updated) must be set"));

			RuleFor(c => c)
			   .Must(c => c.Filters.CustomerId != null ||
						  c.Filters.Status != null ||
						  !string.IsNullOrEmpty(c.Filters.Destination) ||
						  c.Filters.CreatedAtFrom != null ||
						  c.Filters.CreatedAtTo != null ||
						  c.Filters.UpdatedAtFrom != null ||
						  c.Filters.UpdatedAtTo != null ||
						  ArrayIsHaveAnyValue(c.Filters.FraudLevels) ||
						  !string.IsNullOrEmpty(c.Filters.TotalCashbackCurrency))
			   .WithMessage("All filters is empty");
		}

		/// <summary>
		/// True when at least one element is neither null nor empty; a null sequence gives false.
		/// </summary>
		private static bool ArrayIsHaveAnyValue(IEnumerable<string>? array) => array?.FirstOrDefault(c => !string.IsNullOrEmpty(c)) != null;
	}
}

public sealed class EventHandler : IBusConsumer<EventIn>
{
	private readonly PublisherBackendDbContext _context;
	private readonly IMediator                 _mediator;
	private readonly ISystemClock              _systemClock;
	private readonly IConfigHubClient          _configHub;

	public EventHandler(PublisherBackendDbContext context, IMediator mediator, ISystemClock systemClock, IConfigHubClient configHub)
	{
		_context     = context;
		_mediator    = mediator;
		_systemClock = systemClock;
		_configHub   = configHub;
	}

	public async Task<BusConsumingResult> Consume(EventIn notification)
	{
		// Если для даты окончания не был задан конец для, использует текущую дату и время.
		notification.Filters.CreatedAtTo ??= _systemClock.UtcNow.DateTime;
		// Copies the event's publisher into the filters that GetPayrollsWithCustomerStatistics and
		// FilterByRequest receive; the incoming notification's filters object is changed in place.
		notification.Filters.PublisherId = notification.PublisherId;

		var query = _context
				   .GetPayrollsWithCustomerStatistics(notification.Filters)
				   .AsNoTracking()
				   .Where(x => x.PublisherId == notification.PublisherId)
				   .FilterByRequest(notification.Filters)
				   .Where(x => x.PublisherId == notification.PublisherId)
				   .Select(c => c.Id);

		// The batch size is looked up per publisher under this key on every consumed event.
		var batchSize = await _configHub.GetUInt("payrollManagement.payrollsAsyncStatusChangeOptions.batchSize", notification.PublisherId);

		// Each id batch becomes one BatchHandle.EventOut carrying the same operation and
		// publisher. When the query matches nothing, no event is published and Success is still
		// returned.
		await foreach (var arrayIds in query.BatchAsync(batchSize))
		{
			var e = new BatchHandle.EventOut(arrayIds.ToList(), notification.Operation, notification.PublisherId);
			await _mediator.Publish(e);
		}

		return BusConsumingResult.Success;
	}
}
