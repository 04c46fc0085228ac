/*
 * Defines MediatR notifications keyed by publisher, with two sealed variants sharing one abstract
 * base.
 */
namespace PublisherBackend.PayrollManagement.Payrolls.GeneratePayrollsForPublisher;

public abstract record Event(Guid PublisherId) : MediatR.INotification
{
}

public sealed record EventIn(Guid PublisherId) : Event(PublisherId);

public sealed record EventOut(Guid PublisherId) : Event(PublisherId);
