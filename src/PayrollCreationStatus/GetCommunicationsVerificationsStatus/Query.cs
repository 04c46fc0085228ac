/*
 * MediatR request for a customer's email and phone verification status under one publisher.
 */
using MediatR;
using PublisherBackend.PayrollManagement.Contracts;

namespace PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCommunicationsVerificationsStatus;

public sealed record Query(Guid PublisherId, string CustomerId) : IRequest<ResultElement>;
