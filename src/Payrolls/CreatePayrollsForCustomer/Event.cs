/*
 * Payroll-creation notifications for one customer of a publisher, with In, Out and Delayed
 * variants sharing one base record so handlers can tell them apart by type.
 */
using MediatR;

namespace PublisherBackend.PayrollManagement.Payrolls.CreatePayrollsForCustomer;

public abstract record Event(Guid PublisherId, string CustomerId) : INotification;

public sealed record EventIn(Guid PublisherId, string CustomerId) : Event(PublisherId, CustomerId);

public sealed record EventOut(Guid PublisherId, string CustomerId) : Event(PublisherId, CustomerId);

public sealed record EventDelayed(Guid PublisherId, string CustomerId) : Event(PublisherId, CustomerId);
