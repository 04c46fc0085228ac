/*
 * Request carrying a publisher's raw card tokenization callback body as JSON.
 */
using System;
using MediatR;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.PayrollManagement.ECommPay.ReceiveCardTokenizeCallback;

public sealed record Command(
    Guid PublisherId,
    JObject Body) : IRequest;
