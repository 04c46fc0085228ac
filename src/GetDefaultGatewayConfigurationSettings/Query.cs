/*
 * Request for a publisher's default payroll gateway and its executor settings, for one currency.
 */
using MediatR;
using PublisherBackend.PayrollExecutor.Contracts;

namespace PublisherBackend.PayrollManagement.GetDefaultGatewayConfigurationSettings;

public sealed record Query(
    Guid PublisherId,
    string Currency) : IRequest<ExecutorConfigBase>;
