/*
 * Request for creating a payroll; a Gateway left at zero is filled from config by the handler, and
 * QiwiCardPanPendingPayrollId is required only for QiwiCardPan.
 */
using FluentValidation;
using MediatR;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.PayrollManagement.Payroll.Create;

public record PayrollCreationRequest(Guid PublisherId) : IRequest<PayrollDto>
{
    public string CustomerId { get; set; }
    public string Currency { get; set; }
    public long Amount { get; set; }
    public string Destination { get; set; }
    public PayrollGateway Gateway { get; set; }
    public PayrollProperties Cards { get; set; }
    public Guid PublisherId { get; set; } = PublisherId;
    public int? QiwiCardPanPendingPayrollId { get; set; }
}
