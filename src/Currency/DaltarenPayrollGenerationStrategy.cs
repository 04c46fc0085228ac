/*
 * Builds payrolls like the default strategy, then sets each one's Destination to the customer's
 * card number. The card comes from the publisher's stored Psb customer card. If none is stored, a
 * customer id of exactly sixteen decimal digits serves as the card, and any other id returns null
 * before the base strategy is called.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Currency;

public class DaltarenPayrollGenerationStrategy : DefaultPayrollGenerationStrategy
{
  public DaltarenPayrollGenerationStrategy(
    IMediator mediator,
    string currency,
    PublisherBackendDbContext dbContext,
    IEnumerable<IPayrollAmountForGatewayValidator> gatewayAmountValidators)
    : base(mediator, currency, dbContext, gatewayAmountValidators)
  {
  }

  protected override async Task<IReadOnlyCollection<DbPayroll>>? GeneratePayrollInner(
    string customerId,
    Guid publisherId,
    PayrollGateway gateway,
    KeyValuePair<string, long> balance)
  {
    // SingleOrDefaultAsync returns null when no card matches and throws when more than one does
    // for this customer and publisher.
    var customerCard = await DbContext.CustomerCards
      .Where(x => x.PublisherId == publisherId)
      .Where(x => x.CustomerId == customerId && x.Type == CustomerCardType.Psb)
      .Select(x => x.Number)
      .SingleOrDefaultAsync();
    if (string.IsNullOrEmpty(customerCard))
    {
      // For example, "1234567890123456" passes and becomes the destination, while a 15-character
      // id or one containing a letter returns null.
      if (customerId.Length != 16 || !customerId.All(IsDigit))
      {
        return null;
      }

      customerCard = customerId;
    }

    var payrolls = await base.GeneratePayrollInner(customerId, publisherId, gateway, balance);
    foreach (var payroll in payrolls)
    {
      payroll.Destination = customerCard;
    }

    return payrolls;
  }

  /// <summary>
  /// Accepts ASCII '0' to '9' only, unlike char.IsDigit, which also accepts other Unicode decimal
  /// digits.
  /// </summary>
  private static bool IsDigit(char c)
  {
    return c is >= '0' and <= '9';
  }
}
