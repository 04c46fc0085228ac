/*
 * Applies one queued operation to a batch of payroll ids. EventHandler consumes EventIn, rejects
 * an empty batch and maps each operation to an IPayrollsManager call. Approve and Disapprove set a
 * check status, the two commitment operations set a commitment status, and Delete removes the
 * payrolls; every call passes the event's publisher. Event has the same shape as the batch event
 * built by BatchCreate: the ids, the operation and the publisher.
 */
using FluentValidation;

using MediatR;

using Core.RabbitMqTransport;

using PublisherBackend.IntegrationEvents;
using PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchCreate;

namespace PublisherBackend.PayrollManagement.Payrolls.AsyncStatusChange.BatchHandle;

public abstract class Event : INotification
{
	public IReadOnlyCollection<Guid>                     Identificators { get; }
	public Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation Operation    { get; }
	public Guid                                          PublisherId    { get; }

	protected Event(IReadOnlyCollection<Guid> identificators, Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation operation, Guid publisherId)
	{
		Identificators = identificators;
		Operation      = operation;
		PublisherId    = publisherId;
	}
}

public sealed class EventIn : Event
{
	public EventIn(IReadOnlyCollection<Guid> identificators, Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation operation, Guid publisherId) : base(identificators, operation, publisherId) { }
}

public sealed class EventOut : Event
{
	public EventOut(IReadOnlyCollection<Guid> identificators, Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation operation, Guid publisherId) : base(identificators, operation, publisherId) { }
}

public sealed class EventHandler : IBusConsumer<EventIn>
{
	private readonly IPayrollsManager _manager;

	public EventHandler(IPayrollsManager manager)
	{
		_manager = manager;
	}

	public async Task<BusConsumingResult> Consume(EventIn notification)
	{
		// An empty batch is rejected before any manager call, so no update or delete runs for it.
		if (notification.Identificators.Count == 0) return BusConsumingResult.Reject;

		switch (notification.Operation)
		{
			case Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation.Approve:
				// The second argument is null in every branch; the third wraps the target status.
				await _manager.BulkUpdate(notification.Identificators, null, new(Storage.Models.PayrollCheckStatus.Approved), notification.PublisherId);
				break;
			case Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation.Disapprove:
				await _manager.BulkUpdate(notification.Identificators, null, new(Storage.Models.PayrollCheckStatus.Disapproved), notification.PublisherId);
				break;
			case Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation.Delete:
				// BulkDelete takes an array, so the read-only collection is copied first.
				await _manager.BulkDelete(notification.Identificators.ToArray(), null, notification.PublisherId);
				break;

			case Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation.SetCommitmentStatusPaid:
				await _manager.BulkUpdate(notification.Identificators, null, new(Storage.Models.PayrollCommitmentStatus.Paid), notification.PublisherId);
				break;

			case Payrolls.AsyncStatusChange.BatchCreate.PayrollsOperation.SetCommitmentStatusRejected:
				await _manager.BulkUpdate(notification.Identificators, null, new(Storage.Models.PayrollCommitmentStatus.Rejected), notification.PublisherId);
				break;

			// An operation outside the five handled values throws instead of returning a bus
			// result.
			default: throw new ValidationException("Invalid payroll status operation");
		}

		return BusConsumingResult.Success;
	}
}
