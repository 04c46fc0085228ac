/*
 * Groups one currency's default and available payroll gateways with an account id. FromDto copies
 * these from the config DTO and adds the account id passed in separately.
 */
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.Model.Enums;

namespace PublisherBackend.PayrollManagement;

public record PayrollGatewayForCurrency(
    string Currency,
    string YooMoneyAccountId,
    PayrollGateway Default,
    PayrollGateway[] Available)
{
    public static PayrollGatewayForCurrency FromDto(PayrollGateways dto, string yooMoneyAccountId)
    {
        return new(dto.Currency, yooMoneyAccountId, dto.Default, dto.Available);
    }
}
