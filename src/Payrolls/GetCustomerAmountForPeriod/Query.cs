/*
 * MediatR query for a long amount for one publisher customer over a created-at range, with an
 * optional gateway filter and commission optionally included.
 */
using MediatR;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.PayrollManagement.Payrolls.GetCustomerAmountForPeriod;

public sealed record Query(
    Guid PublisherId,
    string CustomerId,
    DateTime CreatedAtFrom,
    DateTime CreatedAtTo,
    PayrollGateway? Gateway,
    bool IncludeCommission = false) : IRequest<long>;
