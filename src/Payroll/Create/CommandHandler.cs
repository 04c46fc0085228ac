/*
 * Creates a payroll (a customer withdrawal) for a publisher in answer to a MediatR request. Handle
 * first enforces phone, email and additional communication verification, resolves the gateway and
 * its settings, and runs the request Validator. Then, under a customer-balance lock and a
 * per-customer payroll lock, it rejects blocked customers, checks minimum cashback, checks two
 * balance sources against amount plus commission, and builds the gateway-specific destination. The
 * DbPayroll is run through the gateway amount validators and saved with a balance decrement, then
 * may be auto-approved, and is finally reloaded and published as a created event.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using PublisherBackend.BalanceCalculation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.Cryptographer.AES;
using PublisherBackend.CustomerManagement.Contracts.Balance;
using PublisherBackend.Extensions;
using PublisherBackend.FraudReportManagement.Contracts;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.PayrollExecutor.Contracts;
using PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.PayrollManagement.PayrollCreationStatus;
using PublisherBackend.PayrollManagement.QiwiTerminal.GetBankCardDestination;
using PublisherBackend.SolarStaff.Contracts.Freelancer;
using Core.Exceptions;
using Core.Locking;
using Core.RabbitMqTransport;
using Core.Serialization;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using PublisherBackend.PhoneVerification.Contracts;
using CheckIfCommunicationIsVerifiedForAction = PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.CheckIfCommunicationIsVerifiedForAction;
using GetCommission = PublisherBackend.PayrollExecutor.Contracts.GetCommission;
using GetCommunicationsVerificationsStatus = PublisherBackend.PayrollManagement.PayrollCreationStatus.GetCommunicationsVerificationsStatus;
using GetCustomerMinimumCashback = PublisherBackend.PayrollManagement.Contracts.PayrollCreationStatus.GetCustomerMinimumCashback;

namespace PublisherBackend.PayrollManagement.Payroll.Create;

public class CommandHandler : IRequestHandler<PayrollCreationRequest, PayrollDto>
{
    private readonly IMediator _mediator;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly ILockManager _lockManager;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly IMapper _mapper;
    private readonly IBusPublisher<PayrollCreatedDto> _payrollCreatedPublisher;
    /// <summary>
    /// Every registered implementation is run against the built payroll entity, so adding a gateway
    /// rule means registering another validator rather than editing Handle.
    /// </summary>
    private readonly IEnumerable<IPayrollAmountForGatewayValidator> _payrollAmountForGatewayValidators;
    private readonly IJsonObjectConverter<PayrollProperties> _payrollPropertiesConverter;
    private readonly IConfigHubClient _configHub;
    private readonly ICustomerPhoneRetriever _customerPhoneRetriever;
    private readonly IPayrollsManager _payrollsManager;

    public CommandHandler(
        IMediator mediator,
        PublisherBackendDbContext dbContext,
        ILockManager lockManager,
        ICustomerBalanceCalculator customerBalanceCalculator,
        IMapper mapper,
        IBusPublisher<PayrollCreatedDto> payrollCreatedPublisher,
        IEnumerable<IPayrollAmountForGatewayValidator> payrollAmountForGatewayValidators,
        IJsonObjectConverter<PayrollProperties> payrollPropertiesConverter,
        IConfigHubClient configHub,
        ICustomerPhoneRetriever customerPhoneRetriever,
        IPayrollsManager payrollsManager
    )
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _lockManager = lockManager;
        _customerBalanceCalculator = customerBalanceCalculator;
        _mapper = mapper;
        _payrollCreatedPublisher = payrollCreatedPublisher;
        _payrollAmountForGatewayValidators = payrollAmountForGatewayValidators;
        _payrollPropertiesConverter = payrollPropertiesConverter;
        _configHub = configHub;
        _customerPhoneRetriever = customerPhoneRetriever;
        _payrollsManager = payrollsManager;
    }

    public async Task<PayrollDto> Handle(PayrollCreationRequest request, CancellationToken cancellationToken)
    {
        // Checked up front because the pending id is dereferenced with ! near the end of Handle
        // when the pending row is claimed.
        if (request.Gateway == PayrollGateway.QiwiCardPan && !request.QiwiCardPanPendingPayrollId.HasValue)
        {
            throw new NotValidException($"Gateway is '{request.Gateway}', pending payroll Id can't be null.");
        }
        var publisherId = request.PublisherId;
        // Only a null destination falls back to the customer id; an empty string is kept here, and
        // only EcommPay also replaces empty values below.
        var destination = request.Destination ?? request.CustomerId;

        var communicationsStatus = await _mediator.Send(
            new GetCommunicationsVerificationsStatus.Query(request.PublisherId, request.CustomerId)
        );
        // A required phone check that is not satisfied fails with customerPhoneMissing; otherwise
        // the customer's phone must have a verified code in the verification cache.
        if (communicationsStatus.Phone.IsVerificationRequired) 
        {
            if (communicationsStatus.Phone.IsSatisfied.Value == false)
            {
                ThrowValidationException("@", "customerPhoneMissing");
            }

            var customerPhoneInfo = await _customerPhoneRetriever.GetPhoneForCustomerId(
                request.CustomerId, 
                publisherId, 
                cancellationToken
            );

            if (customerPhoneInfo == null)
            {
                throw new Exception("No customer phone is found for phone verification.");
            }
            
            // The cache key is the phone code and number joined with no separator, and the same
            // string is used for the delete below.
            var isCodeVerified = await _mediator.Send(
                new GetVerificationCacheQuery(request.PublisherId, customerPhoneInfo.PhoneCode + customerPhoneInfo.PhoneNumber),
                cancellationToken
            );

            if (!isCodeVerified)
            {
                ThrowValidationException("@", "challengeValue");
            }
            
            
            // The verification entry is removed only after the code has been found verified, so it
            // is consumed by this payroll.
            await _mediator.Send(
                new DeleteVerificationCacheCommand(customerPhoneInfo.PhoneCode + customerPhoneInfo.PhoneNumber, publisherId),
                cancellationToken
            );
        }

        if (communicationsStatus.Email.IsVerificationRequired)
        {
            if (communicationsStatus.Email.IsSatisfied.Value == false)
            {
                ThrowValidationException("@", "validatedEmailMissing");
            }
        }

        var isCommunication = await _mediator.Send(
            new CheckIfCommunicationIsVerifiedForAction.Query(request.PublisherId, request.CustomerId)
        );

        if (isCommunication.IsVerificationRequired)
        {
            if (isCommunication.IsSatisfied.Value == false)
            {
                ThrowValidationException("@", "additionalEmailVerificationRequired");
            }
        }

        // Zero is the unset enum value, so the publisher's configured default gateway for the
        // request currency is used; First throws if no configured entry matches that currency.
        if (request.Gateway == 0)
        {
            var cfg = await _configHub.GetPayrollGateways(publisherId);
            request.Gateway = cfg.First(x => x.Currency == request.Currency).Default;
        }

        // This gateway sends to the customer id when no destination is given, also when it is
        // empty, so both request.Destination and the local destination take it.
        if (request.Gateway == PayrollGateway.EcommPay && string.IsNullOrEmpty(request.Destination))
        {
            destination = request.Destination = request.CustomerId;
        }
        
        var gatewaysSettings = await _mediator.Send(
            new GetPublisherGatewaysSettings.Query(
                request.PublisherId,
                new[] { request.Gateway }
            )
        );

        var executorSettings = gatewaysSettings?.GetValueOrDefault(request.Gateway);

        // Runs after the gateway is resolved and the EcommPay destination is set, because the
        // validator gets the chosen gateway's executor settings and sees the updated request.
        await new Validator(_configHub, _mediator, executorSettings).ValidateAndThrowAsync(request, cancellationToken);

        // Held until Handle returns, so the fraud, cashback and balance checks and the balance
        // decrement all happen under this lock.
        using var _ = await _customerBalanceCalculator.TryLockCustomerBalance(request.CustomerId, publisherId);

        var customerFraudReports = await _mediator.Send(new FraudReportManagement.Contracts.GetCustomerFraudReports.Query(request.PublisherId, request.CustomerId), cancellationToken);
        if (customerFraudReports.HasRed)
        {
            ThrowValidationException("@", "customerBlocked");
        }
        
        // Throws through CheckIsSatisfiedAndThrow when the customer has not reached the minimum
        // cashback for this currency.
        var customerMinimumCashback = await _mediator.Send(new GetCustomerMinimumCashback.Query(request.PublisherId, request.CustomerId, request.Currency), cancellationToken);
        customerMinimumCashback.CheckIsSatisfiedAndThrow();
        
        // A second lock keyed per customer; it is taken after the balance lock, and other code
        // taking both should keep that order.
        using var _2 = await _lockManager.TryAcquire($"payrolls.{request.CustomerId}");
    
        var currenciesBalance = await _customerBalanceCalculator.GetCustomerBalance(request.CustomerId, publisherId, false);

        // A currency missing from the computed balance counts as zero available, hence tooBig.
        if (!currenciesBalance.ContainsKey(request.Currency))
        {
            ThrowValidationException(nameof(PayrollCreationRequest.Amount), "tooBig");
        }

        var availableBalanceForCurrency = currenciesBalance[request.Currency];

        var gatewaysCommissions = await _mediator.Send(
            new GetCommission.Query(
                publisherId,
                new[] { request.Gateway }
            ),
            cancellationToken
        );

        var commissionSettings = gatewaysCommissions.GetValueOrDefault(request.Gateway);
        // Commission is computed from the requested amount; a gateway without commission settings
        // yields 0.
        var payrollCommission = commissionSettings?.RetrieveCommissionFromValue(request.Amount) ?? 0;

        // The amount plus its commission must fit in the available balance: with 1000 available,
        // amount 900 and commission 20 leave 80 and pass, while amount 990 leaves -10 and fails as
        // tooBig.
        if (availableBalanceForCurrency - request.Amount - payrollCommission < 0)
        {
            ThrowValidationException(nameof(PayrollCreationRequest.Amount), "tooBig");
        }

        // The real balance from GetReal is checked separately from the calculator's balance, and
        // the payroll must fit both.
        var balances = await _mediator.Send(new GetReal.Query(request.CustomerId, request.PublisherId, false), cancellationToken);
        if (!balances.ContainsKey(request.Currency))
        {
            ThrowValidationException(nameof(PayrollCreationRequest.Amount), "tooBig");
        }

        var realBalance = balances[request.Currency];
        var minimumAmount = executorSettings.Limits.MinimumAmount;
        // The real balance must cover at least the gateway minimum plus the commission on that
        // minimum, or the request fails as tooSmall even if the requested amount is larger.
        var minimumAmountCommission = commissionSettings?.RetrieveCommissionFromValue(executorSettings.Limits.MinimumAmount) ?? 0;

        if (realBalance - minimumAmount - minimumAmountCommission < 0
        )
        {
            ThrowValidationException(nameof(PayrollCreationRequest.Amount), "tooSmall");
        }

        if (realBalance - request.Amount - payrollCommission < 0
        )
        {
            ThrowValidationException(nameof(PayrollCreationRequest.Amount), "tooBig");
        }

        if (request.Gateway == PayrollGateway.QiwiTerminal)
        {
            // For QiwiTerminal the stored destination is the one resolved by this query from the
            // request destination, not the raw input.
            destination = (await _mediator.Send(new Query(request.Destination, request.PublisherId), cancellationToken))
                .Destination;
        }

        if (request.Gateway == PayrollGateway.RussianPostTransfer)
        {
            var encryptedBankCardDestination = await _mediator.Send(
                new PublisherBackend.Cryptographer.AES.Encryption.Command(request.Destination, request.PublisherId),
                cancellationToken
            );
            // For RussianPostTransfer the destination is encrypted and stored as
            // "EncryptedValue:IvKey", so readers must split on the colon to decrypt.
            destination = string.Join(
                ":",
                encryptedBankCardDestination.EncryptedValue,
                encryptedBankCardDestination.IvKey
            );
        }

        var payroll = new DbPayroll
        {
            Id = Guid.NewGuid(),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            Currency = request.Currency,
            CustomerId = request.CustomerId,
            Amount = request.Amount,
            Commission = payrollCommission,
            Destination = destination,
            Gateway = request.Gateway,
            PublisherId = publisherId,
            Properties = _payrollPropertiesConverter.Serialize(request.Cards)
        };

        // SolarStaff payrolls also store the remote worker and freelancer ids as JSON in
        // DestinationProperties.
        if (request.Gateway == PayrollGateway.SolarStaffTransfer)
        {
            var worker = await _mediator.Send(
                new PublisherBackend.SolarStaff.Contracts.Freelancer.GetFromRemote.Query(
                    request.PublisherId,
                    request.CustomerId),
                cancellationToken);

            payroll.DestinationProperties = JsonConvert.SerializeObject(
                new PublisherBackend.PayrollExecutor.Contracts.SolarStaff.DestinationProperties
                {
                    WorkerId = worker.WorkerId,
                    FreelancerId = worker.FreelancerId
                }
            );
        }

        // Runs before the pending-payroll update and before the payroll is added, so a failure
        // here leaves no changes staged.
        foreach (var validator in _payrollAmountForGatewayValidators)
        {
            await validator.ValidateAndThrowAsync(payroll, cancellationToken);
        }

        if (payroll.Gateway == PayrollGateway.QiwiCardPan)
        {
            // This saves the claimed pending row on its own, before the payroll itself is added
            // and saved below.
            await UpdateQiwiCardPanPendingPayrollAsync(payroll, request.QiwiCardPanPendingPayrollId!.Value, cancellationToken);
        }
        _dbContext.Add(payroll);

        // The balance is lowered by the payroll's total and saved in the same SaveChangesAsync as
        // the new payroll.
        await _customerBalanceCalculator.IncrementCustomerBalance(
            request.CustomerId,
            payroll.Currency,
            -payroll.GetTotalAmount,
            publisherId
        );

        await _dbContext.SaveChangesAsync(cancellationToken);
        
        // CancellationToken.None lets the balance-updated event still be generated when the
        // request is cancelled after the payroll was saved.
        await _mediator.Send(
            new PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent.Command(
                payroll.PublisherId,
                payroll.CustomerId,
                payroll.Currency
            ), 
            CancellationToken.None
        );

        var isModerate = await _configHub.GetBool("publisherSettings.isModerated", publisherId);
        var maximumAmount = await _configHub.GetInt("publisherSettings.maximumPayrollWithdrawalAmount", publisherId);
        // Auto-approval happens when the publisher is not moderated, or the customer has a green
        // fraud report and the total is under the configured maximum: with a maximum of 5000, a
        // total of 4999 is approved and 5000 is left for moderation.
        if (!isModerate || (customerFraudReports.HasGreen && payroll.GetTotalAmount < maximumAmount))
        {
            await _payrollsManager.UpdateEntityByRequest(
                payroll,
                new PayrollUpdateRequest
                {
                    CheckStatus = PayrollCheckStatus.Approved,
                },
                publisherId);
        }

        // Reloaded through the Get query so the response and the published event reflect any
        // approval made just above.
        var payrollDto = await _mediator.Send(new Payroll.Get.Query(publisherId, payroll.Id));

        await _payrollCreatedPublisher.Publish(_mapper.Map<PayrollCreatedDto>(payrollDto), null, cancellationToken);
        
        return payrollDto;
    }

    /// <summary>
    /// Wraps a single failure in a FluentValidation ValidationException; the "@" property is used
    /// for errors not tied to a request field.
    /// </summary>
    private void ThrowValidationException(string property, string errorMessage)
    {
        throw new ValidationException(
            new List<FluentValidation.Results.ValidationFailure>()
            {
                new(property, errorMessage)
            }
        );
    }

    /// <summary>
    /// Claims a QiwiCardPan pending row for the new payroll: it must match the id, belong to the
    /// payroll's publisher or to none, and not yet have a payroll.
    /// </summary>
    private async Task UpdateQiwiCardPanPendingPayrollAsync(DbPayroll payroll, int pendingPayrollId, CancellationToken ct)
    {
        var pendingPayroll = await _dbContext.QiwiCardPanPendingPayrolls.FirstOrDefaultAsync(
            x => x.Id == pendingPayrollId
                 && (x.PublisherId == payroll.PublisherId || x.PublisherId == default)
                 && x.PayrollId == default,
            ct);
        if (pendingPayroll is null)
        {
            // A row already linked to a payroll is not matched, so each pending row can be claimed
            // only once.
            throw new NotFoundException($"Pending payroll for gateway '{payroll.Gateway.ToString()}' with id '{pendingPayrollId}' not found.");
        }
        pendingPayroll.PayrollId = payroll.Id;
        // Stamping the publisher also takes ownership of a row that had no publisher.
        pendingPayroll.PublisherId = payroll.PublisherId;
        pendingPayroll.UpdatedAt = DateTimeOffset.UtcNow;
        await _dbContext.SaveChangesAsync(ct);
    }
}
