/*
 * Request for card tokenization parameters for one customer of one publisher.
 */
using System;
using MediatR;

namespace PublisherBackend.PayrollManagement.ECommPay.GetCardTokenizeParams;

public sealed record Query(
    Guid PublisherId,
    string CustomerId) : IRequest<Result>;
