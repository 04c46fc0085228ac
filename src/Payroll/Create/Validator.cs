/*
 * Validates a payroll creation request with FluentValidation before it is created. Generic
 * presence and currency checks run first, then gateway-specific rules on the destination and
 * currency format. Amount limits from the executor settings come last, and the monthly and annual
 * ones ask the mediator for the customer's totals so far. PreValidate copies the publisher id into
 * a field before any rule runs, and the currency lookup reads that field.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.Extensions;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts;
using PublisherBackend.PayrollExecutor.Contracts.SolarStaff;
using PublisherBackend.SolarStaff.Contracts;
using AdditionalRequirementsQuery = PublisherBackend.PayrollManagement.PayrollCreationStatus.GetAdditionalRequirements.SolarStaff.Query;
using CustomerAmountQuery = PublisherBackend.PayrollManagement.Payrolls.GetCustomerAmountForPeriod.Query;
using FreelancerPayoutQuery = PublisherBackend.SolarStaff.Contracts.FreelancerPayout.Get.Query;

namespace PublisherBackend.PayrollManagement.Payroll.Create;

public class Validator : AbstractValidator<PayrollCreationRequest>
{
    /// <summary>
    /// Holds the publisher of the request currently being validated; set in PreValidate and read by
    /// the currency rule's gateway lookup.
    /// </summary>
    private Guid _publisherId;

    protected override bool PreValidate(
        ValidationContext<PayrollCreationRequest> context,
        FluentValidation.Results.ValidationResult result
    )
    {
        // PreValidate runs before any rule, so the field is filled before the currency MustAsync
        // needs it.
        _publisherId = context.InstanceToValidate.PublisherId;
        return base.PreValidate(context, result);
    }

    public Validator(
        IConfigHubClient configHub,
        IMediator mediator,
        ExecutorSettingsConfig executorSettings
    )
    {
        // Each rule chain stops at its first failed check: for example, an empty Currency reports
        // only "missing" and never reaches the config hub lookup.
        CascadeMode = CascadeMode.Stop;

        RuleFor(x => x.CustomerId).NotEmpty().WithMessage("missing");
        RuleFor(x => x.Destination).NotEmpty().WithMessage("missing");
        // Currency must be non-empty, at most 10 characters, and offered by at least one of the
        // publisher's payroll gateways whose Available list contains the request's gateway.
        RuleFor(x => x.Currency)
            .NotEmpty()
            .WithMessage("missing")
            .MaximumLength(10)
            .WithMessage("invalid")
            .MustAsync(async (request, x, c) => (await configHub.GetPayrollGateways(_publisherId)).Any(g => g.Currency == x && g.Available.Contains(request.Gateway)))
            .WithMessage("invalid");

        // These gateway rules add to the generic Destination check rather than replacing it, and
        // several blocks can match one request; CardRuResidents gets both this 10-digit check and
        // the KZT check further down.
        When(x => x.Gateway is PayrollGateway.BankInternational or PayrollGateway.Freedom or PayrollGateway.Kaspi or PayrollGateway.CardRuResidents,
            () =>
            {
                // Exactly ten characters, all digits.
                RuleFor(x => x.Destination).NotEmpty().WithMessage("missing").Length(10).WithMessage("invalid").Matches(@"^[\d]+$")
                    .WithMessage("mustBeNumber");
            });

        When(x => x.Gateway is PayrollGateway.CardRuNonResidents,
            () =>
            {
                // Exactly sixteen characters, with no digit-only check.
                RuleFor(x => x.Destination).NotEmpty().WithMessage("missing").Length(16)
                    .WithMessage("invalid");
            });

        When(x => x.Gateway is PayrollGateway.SepaCryptocurrency,
            () =>
            {
                // Between 16 and 19 characters inclusive, with separate messages for each bound.
                RuleFor(x => x.Destination).NotEmpty().WithMessage("missing").MinimumLength(16).WithMessage("tooShort").MaximumLength(19).WithMessage("tooLong");
            });

        When(x => x.Gateway is PayrollGateway.CardRuNonResidents or PayrollGateway.CardRuResidents,
            () =>
            {
                // Both Russian card gateways require the currency to be KZT.
                RuleFor(x => x.Currency).Must(x => x == "KZT").WithMessage("invalid");
            });

        When(x => x.Gateway is PayrollGateway.CardKzResidents,
            () =>
            {
                // Between 11 and 20 characters, all digits.
                RuleFor(x => x.Destination).NotEmpty().WithMessage("missing").Length(11, 20).WithMessage("invalid").Matches(@"^[\d]+$")
                    .WithMessage("mustBeNumber");
            });

        When(x => x.Gateway is PayrollGateway.YandexMoneyWallet,
            () =>
            {
                // Both fields are projected into one object so a single rule can compare them, and
                // the error is reported under "destination"; the rule passes only when Destination
                // equals CustomerId.
                RuleFor(x => new
                    {
                        x.CustomerId,
                        x.Destination
                    })
                    .Must(x => x.CustomerId == x.Destination)
                    .WithMessage("invalid")
                    .OverridePropertyName("destination");
            });

        When(x => x.Gateway is PayrollGateway.IpTransfer,
            () =>
            {
                // Cards must be present, and its YaKassaCard must have a non-empty Mask, Synonym
                // and AccountNumber; a null YaKassaCard does not match the pattern and fails.
                RuleFor(x => x.Cards).NotNull().WithMessage("invalid")
                    .Must(x => (x.YaKassaCard is {Mask.Length: > 0, Synonym.Length: > 0, AccountNumber.Length: > 0}))
                    .WithMessage("invalid");
            });

        When(x => x.Gateway is PayrollGateway.YandexAccountToAccount,
            () =>
            {
                RuleFor(x => x.Destination).NotEmpty().WithMessage("missing")
                    .Must(x =>
                    {
                        // Expects exactly one colon with eleven digits after it: "acc:12345678901"
                        // gives two parts and passes, while "a:b:12345678901" gives three parts
                        // and fails.
                        var split = x.Split(":");
                        var regex = new Regex("^\\d{11}$");
                        return split.Length == 2 && regex.Match(split[1]).Success;
                    })
                    .WithMessage("invalid");
            });

        When(x => x.Gateway is PayrollGateway.SolarStaff,
            () =>
            {
                // Rejects the request as "isBlocked" when the additional-requirements query
                // reports that the customer's account status is not satisfied.
                RuleFor(x => x.Gateway)
                    .MustAsync(async (request, x, ct) =>
                        (await mediator.Send(
                                new AdditionalRequirementsQuery(request.PublisherId, request.CustomerId),
                                ct))
                            .AccountStatus.IsSatisfied)
                    .WithMessage("isBlocked");
                // The destination is checked against the payout methods the mediator returns for
                // this publisher and customer.
                RuleFor(x => x.Destination).MustAsync(async (request, x, ct) =>
                {
                    // Destination for this gateway is a JSON object carrying a Type and an Id, not
                    // a plain account number; anything else is not payable.
                    Destination serialized;
                    try
                    {
                        // Text that is not valid JSON fails the rule here, before the payout
                        // lookup is sent.
                        serialized = JsonConvert.DeserializeObject<Destination>(x);
                    }
                    catch (JsonException)
                    {
                        return false;
                    }
                    var response =
                        await mediator.Send(new FreelancerPayoutQuery(request.PublisherId, request.CustomerId), ct);
                    // A failed payout lookup makes the destination not payable.
                    if (!response.IsSuccess)
                    {
                        return false;
                    }

                    // Only the five listed destination types are recognised; any other Type, or
                    // none, gives null, as does an id not found in the matching list, and null
                    // counts as not payable.
                    var isPayable = serialized?.Type switch
                    {
                        "card" => response.Result.Cards
                            .FirstOrDefault(p => p.Id == serialized.Id)?.IsPayable,
                        "bankAccountSEPA" => response.Result.BankAccountSEPA
                            .FirstOrDefault(p => p.Id == serialized.Id)?.IsPayable,
                        "bankAccountSWIFT" => response.Result.BankAccountSWIFT
                            .FirstOrDefault(p => p.Id == serialized.Id)?.IsPayable,
                        "bankAccountBIC" => response.Result.BankAccountBIC
                            .FirstOrDefault(p => p.Id == serialized.Id)?.IsPayable,
                        "walletWebMoney" => response.Result
                            ?.WalletWebMoney.FirstOrDefault(p => p.Id == serialized.Id)?.IsPayable,
                        _ => null
                    };

                    // Null, meaning an unknown type or an id that was not found, is treated as
                    // false.
                    return isPayable ?? false;
                }).WithMessage("notSupported");
            });

        // When no executor settings were supplied, every request fails with "notSupported".
        RuleFor(x => x.Gateway)
            .Must(x => executorSettings != null)
            .WithMessage("notSupported");

        // Amount limit rules run only when limits are configured.
        When(x => executorSettings?.Limits != null, () =>
        {
            // The minimum is checked first, so with Stop cascade an amount below it never triggers
            // the two mediator queries below.
            RuleFor(x => x.Amount)
                .Must(x => executorSettings?.Limits.MinimumAmount <= x)
                .WithMessage("tooSmall")
                .Must(x =>
                {
                    // A null one-time maximum means there is no single-payroll cap.
                    if (executorSettings.Limits.MaximumOnetimeAmount != null)
                    {
                        return x <= executorSettings.Limits.MaximumOnetimeAmount.Value;
                    }

                    return true;
                })
                .WithMessage("tooBigForSinglePayroll")
                .MustAsync(async (request, x, c) =>
                {
                    // A null monthly maximum skips the query entirely.
                    if (executorSettings.Limits.MaximumMonthlyAmount == null)
                    {
                        return true;
                    }

                    // Month-to-date window, from the start given by FirstDayOfMonth up to now in
                    // UTC.
                    var now = DateTime.UtcNow;
                    var monthStart = now.FirstDayOfMonth();
                    // The customer's total for this gateway in the window plus the requested
                    // amount must not exceed the cap: with 800 already paid, 300 requested and a
                    // monthly maximum of 1000, the sum is 1100 and the rule fails.
                    return (await mediator.Send(new CustomerAmountQuery(
                                request.PublisherId,
                                request.CustomerId,
                                monthStart,
                                now,
                                request.Gateway,
                                false), default) + x) <=
                           executorSettings.Limits.MaximumMonthlyAmount;
                })
                .WithMessage("tooBigForMonth")
                .MustAsync(async (request, x, c) =>
                {
                    // A null annual maximum skips the query entirely.
                    if (executorSettings.Limits.MaximumAnnualAmount == null)
                    {
                        return true;
                    }

                    var now = DateTime.UtcNow;
                    // The year window starts at midnight UTC on 1 January, and the same additive
                    // check runs against the annual cap.
                    var yearStart = new DateTime(now.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    return (await mediator.Send(new CustomerAmountQuery(
                                request.PublisherId,
                                request.CustomerId,
                                yearStart,
                                now,
                                request.Gateway,
                                false), default) + x) <=
                           executorSettings.Limits.MaximumAnnualAmount;
                })
                .WithMessage("tooBigForYear");
        });
    }
}
