/*
 * Manages a publisher's payrolls. It creates phone payouts by trying enabled gateways in a fixed
 * priority, lists and counts payrolls with customer statistics and fraud reports attached, and
 * changes check and commitment status singly or in bulk, along with releasing and soft-deleting
 * them. Changes to one payroll run under a lock keyed "payrolls.management.{id}", shared by
 * ReleaseAsync, Delete and UpdateEntityByRequest. Any step that credits money back takes the
 * customer-balance lock inside that payroll lock. Once such changes are saved, a mediator Command
 * is sent for the customer and currency. The bulk methods call the single-payroll methods once per
 * match and count how many succeed.
 */
using System.Collections.Immutable;
using AutoMapper;
using FluentValidation;
using FluentValidation.Results;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Core.Antifraud;
using PublisherBackend.BalanceCalculation;
using Core.Contracts;
using Core.Contracts.Http;
using Core.Exceptions;
using Core.ExcelProcessing;
using Core.Extensions;
using Core.Locking;
using Core.RabbitMqTransport;
using Core.Serialization;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.CustomerManagement.Contracts.Balance.GenerateBalanceUpdatedEvent;
using PublisherBackend.IntegrationEvents;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollExecutor.Contracts.YooMoney.GetAccountId;
using PublisherBackend.PayrollManagement.Exceptions;
using PublisherBackend.PayrollManagement.GatewayAmountValidation;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Common;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Views;

namespace PublisherBackend.PayrollManagement;

public class PayrollsManager : IPayrollsManager
{
    /// <summary>
    /// Format string with two placeholders, the first for the phone and the second for the
    /// destination.
    /// </summary>
    private const string KeyCustomerPhoneFormat = "call.phone.{0}.destination.{1}";
    
    /// <summary>
    /// Maps a priority to a phone gateway. CreatePayrollAsync orders by the key, so PhoneQiwi (1)
    /// is tried before YaKassa (2) whenever the publisher has both enabled.
    /// </summary>
    private static readonly Dictionary<int, PayrollGateway> MobilePhoneGateways =
        new()
        {
            [1] = PayrollGateway.PhoneQiwi,
            [2] = PayrollGateway.YaKassa
        };


    private readonly IMediator _mediator;
    private readonly IBusPublisher<PayrollCreatedEvent> _busPublisher;
    private readonly IBusPublisher<PayrollExecutedEvent> _payrollExecutedPublisher;
    private readonly IBusPublisher<PayrollApprovedDto> _payrollApprovedPublisher;
    private readonly ICustomerBalanceCalculator _customerBalanceCalculator;
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IValidator<GetPayrollsPageRequest> _getPayrollsPageRequestValidator;
    private readonly ILockManager _lockManager;
    private readonly IMapper _mapper;
    private readonly IValidator<MobilePayrollCreationRequest> _mobilePayrollCreationValidator;
    /// <summary>
    /// Holds all registered gateway amount validators. CreatePayrollAsync picks one by its concrete
    /// type, and First throws InvalidOperationException if the needed type is not registered.
    /// </summary>
    private readonly IEnumerable<IPayrollAmountForGatewayValidator> _payrollAmountForGatewayValidators;
    private readonly IConfigHubClient _configHub;
    /// <summary>
    /// Turns the customer statistic's TotalCashback JSON text into a dictionary of string keys and
    /// long values for the DTO.
    /// </summary>
    private readonly IJsonObjectConverter<Dictionary<string, long>> _totalCashbacksConverter;

    public PayrollsManager(
        IMediator mediator,
        PublisherBackendDbContext dbContext,
        ILockManager lockManager,
        IBusPublisher<PayrollCreatedEvent> busPublisher,
        ICustomerBalanceCalculator customerBalanceCalculator,
        IJsonObjectConverter<Dictionary<string, long>> totalCashbacksConverter,
        IValidator<GetPayrollsPageRequest> getPayrollsPageRequestValidator,
        IMapper mapper,
        IBusPublisher<PayrollApprovedDto> payrollApprovedPublisher,
        IBusPublisher<PayrollExecutedEvent> payrollExecutedPublisher,
        IEnumerable<IPayrollAmountForGatewayValidator> payrollAmountForGatewayValidators,
        IValidator<MobilePayrollCreationRequest> mobilePayrollCreationValidator,
        IConfigHubClient configHub)
    {
        _mediator = mediator;
        _dbContext = dbContext;
        _lockManager = lockManager;
        _busPublisher = busPublisher;
        _customerBalanceCalculator = customerBalanceCalculator;
        _totalCashbacksConverter = totalCashbacksConverter;
        _getPayrollsPageRequestValidator = getPayrollsPageRequestValidator;
        _mapper = mapper;
        _payrollApprovedPublisher = payrollApprovedPublisher;
        _payrollAmountForGatewayValidators = payrollAmountForGatewayValidators;
        _mobilePayrollCreationValidator = mobilePayrollCreationValidator;
        _configHub = configHub;
        _payrollExecutedPublisher = payrollExecutedPublisher;
    }

    /// <summary>
    /// Returns the payroll created through the mediator for the first gateway whose validator
    /// accepts the phone and amount. If none accepts, it throws a "limitReached" failure on
    /// "destination".
    /// </summary>
    public async Task<PayrollDto> CreatePayrollAsync(MobilePayrollCreationRequest request, Guid publisherId, CancellationToken ct)
    {
        await _mobilePayrollCreationValidator.ValidateAndThrowAsync(request, ct);

        // Gateways from every config entry are flattened into one set, so a gateway enabled in any
        // entry counts as available.
        var gateways = await _configHub.GetPayrollGateways(publisherId);
        var availableGateways = gateways.SelectMany(x => x.Available);
        var sortedAvailableGateways = MobilePhoneGateways
            .Where(x => availableGateways.Contains(x.Value))
            .OrderBy(x => x.Key);

        foreach (var (_, gateway) in sortedAvailableGateways)
        {
            // Only YaKassa and PhoneQiwi can come out of MobilePhoneGateways, so the default arm
            // is reached only if that map gains a gateway with no validator mapping here.
            var validator = gateway switch
            {
                PayrollGateway.YaKassa =>
                    _payrollAmountForGatewayValidators.First(x => x is YaKassaPayrollAmountForGatewayValidator),
                PayrollGateway.PhoneQiwi =>
                    _payrollAmountForGatewayValidators.First(x => x is QiwiPhonePayrollAmountForGatewayValidator),
                _ => throw new ArgumentOutOfRangeException(nameof(gateway), "Unknown gateway validator")
            };
            // Both the check and the created payroll use the last ten characters of the phone. For
            // example, "+7" followed by ten digits yields just the ten digits. A phone shorter
            // than ten characters makes the range throw ArgumentOutOfRangeException.
            if (await validator.IsAvailableToUse(request.Phone[^10..], request.Amount, ct))
            {
                // Currency is fixed to RUB for every phone payroll. The gateway that passed the
                // check is passed on, so the payroll goes out through the gateway that accepted
                // the amount.
                return await _mediator.Send(
                    new PayrollManagement.Payroll.Create.PayrollCreationRequest(publisherId)
                    {
                        CustomerId = request.CustomerId,
                        Amount = request.Amount,
                        Currency = "RUB",
                        Destination = request.Phone[^10..],
                        Gateway = gateway,
                        PublisherId = publisherId
                    }, ct
                );
            }
        }
        
        // Reached when the publisher has no phone gateway enabled, and also when every enabled
        // gateway rejects the request.
        throw new ValidationException(new List<ValidationFailure>
        {
            new("destination", "limitReached")
        });
    }
    
    /// <exception cref="ValidationException">if <paramref name="request"/> fails validation</exception>
    public async Task<IReadOnlyCollectionDto<PayrollDto>> Get(GetPayrollsPageRequest request, Guid publisherId)
    {
        // The publisher id is written into the request only after validation, so the validator
        // sees the caller's value and the queries below see the route's.
        await _getPayrollsPageRequestValidator.ValidateAndThrowAsync(request);
        request.PublisherId = publisherId;

        IQueryable<PayrollWithCustomerStatistic> statisticPageable;
        // Sorting by total cashback needs a query ordered by one currency's cashback, built with
        // the fraud-level filters. Its direction defaults to descending when none is given.
        if (request.SortBy == GetPayrollsPageRequest.PayrollsSortOptions.TotalCashback)
        {
            statisticPageable = _dbContext
                .GetPayrollsWithCustomerStatisticsOrderedByCurrency(request.PublisherId, request.TotalCashbackCurrency,
                    request.FraudLevels, request.DestinationFraudLevels, request.SortDirection ?? SortOptionsDirection.Desc)
                .FilterByRequest(request);
        }
        else
        {
            // Other sort options filter the base query first, then join customer statistics and
            // sort, so the statistic columns are there for sorting.
            statisticPageable = _dbContext.GetPayrollsWithCustomerStatistics(request).FilterByRequest(request).JoinCustomerStatistic(_dbContext)
                .SortWithOptions(request);
        }

        // The publisher filter is applied again after both branches, and paging comes last, so a
        // page never holds another publisher's rows.
        var payrolls = await statisticPageable
            .Where(x => x.PublisherId == publisherId)
            .PageWithOptions(request).ToListAsync();

        var result = new List<PayrollDto>();
        // Items are mapped one at a time because each mapping runs its own query on the shared
        // DbContext, and EF Core does not allow concurrent operations on one context.
        foreach (var payroll in payrolls)
            result.Add(await StorageEntityToDto(payroll));

        await AddFraudReportsToDto(result, publisherId);


        return new ReadOnlyCollectionDto<PayrollDto>
        {
            Items = result
        };
    }

    /// <summary>
    /// Counts the rows that Get would page through with the same filters, without joining, sorting
    /// or paging. It writes the publisher id into the request before building the query.
    /// </summary>
    public Task<int> Count(GetPayrollsFilters request, Guid publisherId)
    {
        request.PublisherId = publisherId;
        return _dbContext
            .GetPayrollsWithCustomerStatistics(request)
            .FilterByRequest(request)
            .Where(x => x.PublisherId == publisherId)
            .CountAsync();
    }

    /// <exception cref="NotFoundException"></exception>
    public async Task<IReadOnlyCollectionDto<PayrollGatewayForCurrency>> GetAvailableGateways(string customerId, Guid publisherId)
    {
        // Soft-deleted registrations are skipped, so a deleted customer gets NotFoundException
        // just like an unknown one.
        var customer = await _dbContext.CustomerRegistrations
            .NotDeleted()
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CustomerId == customerId && c.PublisherId == publisherId);

        if (customer == null)
        {
            throw new NotFoundException($"Customer '{customerId}' for publisher '{publisherId}'.");
        }

        var gateways = await _configHub.GetPayrollGateways(publisherId);

        var availableForCustomer = new List<PayrollGatewayForCurrency>();
        foreach (var gateway in gateways)
        {
            // A YooMoney account id is looked up only for config entries where YooMoney is the
            // default or one of the available gateways. Other entries carry null.
            string? accountId;
            if (gateway.Default == PayrollGateway.YooMoney ||
                gateway.Available.Contains(PayrollGateway.YooMoney))
            {
                accountId = await _mediator.Send(
                    new Query(publisherId, PayrollGateway.YooMoney), CancellationToken.None);
            }
            else
            {
                accountId = null;
            }
            
            availableForCustomer.Add(PayrollGatewayForCurrency.FromDto(gateway, accountId));
        }

        return new ReadOnlyCollectionDto<PayrollGatewayForCurrency>(availableForCustomer);
    }
    
    /// <exception cref="ArgumentNullException" />
    /// <exception cref="PayrollNotFoundException" />
    /// <exception cref="ValidationException"/>
    public async Task<PayrollDto> Update(Guid id, PayrollUpdateRequest request, Guid publisherId)
    {
        Check.NotNull(request, nameof(request));

        var payrollEntity = await _dbContext.Payrolls.NotDeleted()
            .Where(x => x.PublisherId == publisherId)
            .Where(x => x.Id == id)
            .SingleOrDefaultAsync();
        

        if (payrollEntity is null)
            throw new PayrollNotFoundException();

        try
        {
            return await UpdateEntityByRequest(payrollEntity, request, publisherId);
        }
        catch (InvalidPayrollStatusException)
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure(nameof(PayrollUpdateRequest.CheckStatus), "invalid"),
            });
        }
        catch (InvalidPayrollCommitmentStatusException)
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure(nameof(PayrollUpdateRequest.CommitmentStatus), "invalid"),
            });
        }
        catch (InvalidPayrollFraudLevelException ex)
        {
            // Fraud-level refusals are reported against CheckStatus with the exception's own
            // message, not the fixed "invalid" code.
            throw new ValidationException(new[]
            {
                new ValidationFailure(nameof(PayrollUpdateRequest.CheckStatus), ex.Message),
            });
        }
    }

    /// <exception cref="ArgumentNullException" />
    /// <exception cref="PayrollNotFoundException" />
    /// <exception cref="ValidationException"/>
    public async Task<TotalAndAffectedCounts> BulkUpdate(IEnumerable<Guid>? ids, GetPayrollsFilters filter,
        PayrollUpdateRequest request, Guid publisherId)
    {
        // Ids are copied to an array once so the query and the emptiness checks below read the
        // same snapshot.
        var idsArray = ids?.ToArray();
        Check.NotNull(request, nameof(request));

        var payrollEntities = _dbContext.Payrolls.NotDeleted().AsQueryable()
            .Where(x => x.PublisherId == publisherId);

        // Filters combine: ids narrow to those payrolls, and gateways narrow further. With empty
        // ids and a non-null filter that has no gateways, every not-deleted payroll of the
        // publisher is selected.
        if (idsArray!.NotEmpty())
        {
            payrollEntities = payrollEntities
                .Where(x => idsArray.Contains(x.Id));
        }

        if (filter is not null && filter.Gateways.NotEmpty())
        {
            payrollEntities = payrollEntities
                .Where(x => filter.Gateways.Contains(x.Gateway));
        }

        // The early return is checked after the query is built but before anything is loaded, so
        // no ids and no filter give zero counts without touching the database.
        if (idsArray!.Empty() && filter is null)
        {
            return new TotalAndAffectedCounts();
        }

        // Whole entities are loaded, not ids, because UpdateEntityByRequest works on the tracked
        // entity.
        var internalIds = await payrollEntities.ToListAsync();

        var result = new TotalAndAffectedCounts
        {
            TotalCount = (uint) internalIds.Count
        };

        // Each payroll is saved by its own status change, so earlier updates stay saved if a later
        // one throws an exception not listed here. For example, 5 matches with 2 refusals give
        // TotalCount 5 and AffectedCount 3.
        foreach (var id in internalIds)
        {
            try
            {
                await UpdateEntityByRequest(id, request, publisherId);
                result.AffectedCount++;
            }
            catch (ValidationException)
            {
            }
            catch (InvalidPayrollStatusException)
            {
            }
            catch (PayrollNotFoundException)
            {
            }
            catch (InvalidPayrollFraudLevelException)
            {
            }
            catch (InvalidPayrollCommitmentStatusException)
            {
            }
        }

        return result;
    }

    /// <exception cref="ValidationException" />
    /// <exception cref="PayrollNotFoundException" />
    public async Task ReleaseAsync(Guid payrollId, long? amount, Guid publisherId)
    {
        // Approves a payroll's commitment directly and can lower its amount. Any difference is
        // credited back to the customer's balance.
        using (await _lockManager.TryAcquire($"payrolls.management.{payrollId}"))
        {
            var payrollEntity = await _dbContext.Payrolls
                .NotDeleted()
                .SingleOrDefaultAsync(o => o.Id == payrollId && o.PublisherId == publisherId);

            if (payrollEntity is null)
            {
                throw new PayrollNotFoundException();
            }

            // A payroll counts as approved here once it has been checked, executed or committed,
            // so a checked payroll cannot be released.
            if (IsPayrollApproved(payrollEntity))
            {
                throw new ValidationException(new ValidationFailure[]
                {
                    new("@", "alreadyApproved"),
                });
            }

            var isBalanceChanged = false;
            // A null amount keeps the payroll's amount. An equal amount likewise changes nothing
            // in the balance.
            if (amount.HasValue)
            {
                if (amount.Value > payrollEntity.Amount)
                {
                    throw new ValidationException(new ValidationFailure[]
                    {
                        new("amount", "tooBig"),
                    });
                }

                if (amount.Value < payrollEntity.Amount)
                {
                    // The difference goes back to the customer. For example, a payroll of 1000
                    // released with 700 credits 300 and stores 700 as the new amount.
                    var refund = payrollEntity.Amount - amount.Value;

                    // The balance lock is taken inside the payroll lock and held only for the
                    // increment.
                    using (await _customerBalanceCalculator
                                     .TryLockCustomerBalance(payrollEntity.CustomerId, publisherId))
                    {
                        await _customerBalanceCalculator.IncrementCustomerBalance(payrollEntity.CustomerId,
                            payrollEntity.Currency, refund, publisherId);
                    }

                    isBalanceChanged = true;
                    payrollEntity.Amount = amount.Value;
                }
            }

            // Release sets the executed and committed times and Approved commitment together, so
            // StorageEntityToDto shows the payroll as Paid.
            payrollEntity.ExecutedAt = DateTime.UtcNow;

            payrollEntity.CommittedAt = DateTime.UtcNow;
            payrollEntity.CommitmentStatus = PayrollCommitmentStatus.Approved;
            payrollEntity.UpdatedAt = DateTime.UtcNow;
            payrollEntity.PublisherId = publisherId;


            await _dbContext.SaveChangesAsync();
            
            // The Command is sent only after SaveChangesAsync, and only when a refund was made.
            if (isBalanceChanged)
            {
                await _mediator.Send(new Command(payrollEntity.PublisherId, payrollEntity.CustomerId, payrollEntity.Currency));
            }
        }
    }

    /// <exception cref="PayrollNotFoundException" />
    /// <exception cref="ValidationException" />
    public async Task Delete(Guid id, Guid publisherId)
    {
        // Soft-deletes an unexecuted, uncommitted payroll and credits its total amount back,
        // unless its commitment was already Disapproved.
        using (await _lockManager.TryAcquire($"payrolls.management.{id}"))
        {
            var payrollEntity = await _dbContext.Payrolls
                .NotDeleted()
                .SingleOrDefaultAsync(o => o.Id == id && o.PublisherId == publisherId);

            if (payrollEntity is null)
            {
                throw new PayrollNotFoundException();
            }

            // The violet fraud check runs before the balance lock is taken. It looks only at
            // reports on the customer id.
            await PayrollDeleteCheckFraudReports(payrollEntity, publisherId);
            
            using (await _customerBalanceCalculator
                             .TryLockCustomerBalance(payrollEntity.CustomerId, publisherId))
            {
                // Unlike ReleaseAsync, this does not look at CheckedAt, so a payroll that was
                // checked but not executed or committed can still be deleted.
                if (payrollEntity.ExecutedAt != null || payrollEntity.CommittedAt != null)
                {
                    throw new ValidationException(new ValidationFailure[]
                    {
                        new("@", "alreadyApproved"),
                    });
                }

                // One timestamp is used for both fields, so UpdatedAt equals DeletedAt on deleted
                // rows.
                var deleteNow = DateTime.UtcNow;
                payrollEntity.UpdatedAt = deleteNow;
                payrollEntity.DeletedAt = deleteNow;
                // ChangeCommitmentStatus already credited the total amount when it set
                // Disapproved, so skipping those payrolls keeps the amount from being credited
                // twice.
                if (payrollEntity.CommitmentStatus != PayrollCommitmentStatus.Disapproved)
                {

                    await _customerBalanceCalculator.IncrementCustomerBalance(payrollEntity.CustomerId,
                        payrollEntity.Currency, payrollEntity.GetTotalAmount, publisherId);
                }

                await _dbContext.SaveChangesAsync();
                // The Command is sent even when no refund was made, that is, for a Disapproved
                // commitment.
                await _mediator.Send(new Command(payrollEntity.PublisherId, payrollEntity.CustomerId, payrollEntity.Currency));
            }
        }
    }

    /// <exception cref="PayrollNotFoundException" />
    /// <exception cref="ValidationException"/>
    public async Task<TotalAndAffectedCounts> BulkDelete(ICollection<Guid> ids,
        GetPayrollsFilters? filter, Guid publisherId)
    {
        // Refuses a call with neither ids nor gateways, so an empty request cannot reach every
        // payroll of the publisher.
        if (ids.Empty() && (filter is null || filter.Gateways.Empty()))
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure("@", "IDs list and/or gateway(s) type(s) must be fulfilled.")
            });
        }

        var payrollEntities = _dbContext.Payrolls.NotDeleted().AsQueryable()
            .Where(x => x.PublisherId == publisherId);

        if (ids.NotEmpty())
        {
            payrollEntities = payrollEntities
                .Where(x => ids.Contains(x.Id));
        }

        if (filter is not null && filter.Gateways.NotEmpty())
        {
            payrollEntities = payrollEntities
                .Where(x => filter.Gateways.Contains(x.Gateway));
        }

        // Only ids are loaded, because Delete loads each payroll again under its own lock.
        var internalIds = await payrollEntities.Select(x => x.Id).ToListAsync();

        var result = new TotalAndAffectedCounts
        {
            TotalCount = (uint) internalIds.Count
        };

        // ValidationException covers payrolls that are approved or flagged violet.
        // PayrollNotFoundException covers payrolls deleted after the ids were read. Both are left
        // out of AffectedCount, and any other exception ends the loop.
        foreach (var id in internalIds)
        {
            try
            {
                await Delete(id, publisherId);
                result.AffectedCount++;
            }
            catch (ValidationException)
            {
            }
            catch (PayrollNotFoundException)
            {
            }
        }

        return result;
    }

    /// <exception cref="ArgumentNullException" />
    public async Task<PayrollDto> UpdateEntityByRequest(DbPayroll entity, PayrollUpdateRequest request, Guid publisherId)
    {
        // Applies the check-status change, then the commitment-status change, under the payroll
        // lock. It returns the payroll as the mediator query reads it afterwards.
        using (await _lockManager.TryAcquire($"payrolls.management.{entity.Id}"))
        {
            if (request.CheckStatus.HasValue)
            {
                await ChangePayrollCheckStatus(entity, request.CheckStatus.Value, publisherId);
            }

            // Commitment changes depend on the publisher setting. When it is off, a requested
            // CommitmentStatus is ignored without an error.
            if (await _configHub.GetBool("publisherSettings.isEnableCommitmentStatusChange", publisherId))
            {
                if (request.CommitmentStatus.HasValue)
                {
                    await ChangeCommitmentStatus(entity, request.CommitmentStatus.Value, publisherId);
                }
            }

            // The DTO is read after both changes are saved, so it reflects the new state.
            var payrollDto = await _mediator.Send(new PayrollManagement.Payroll.Get.Query(publisherId, entity.Id));
            
            // The approved and executed events go out whenever the entity's check status is
            // Approved after the changes. This includes updates that did not change it themselves.
            if (entity.CheckStatus == PayrollCheckStatus.Approved)
            {
                await _payrollApprovedPublisher.Publish(_mapper.Map<PayrollApprovedDto>(payrollDto));
                await _payrollExecutedPublisher.Publish(new PayrollExecutedEvent(payrollDto.CustomerId,
                    payrollDto.Currency, payrollDto.Gateway, payrollDto.Destination, publisherId));
            }

            return payrollDto;
        }
    }

    private async Task ChangeCommitmentStatus(DbPayroll entity, PayrollCommitmentStatus newCommitmentStatus, Guid publisherId)
    {
        // None is not a valid target, an approved commitment is final, and a Disapproved one is
        // not disapproved (and refunded) twice. A Disapproved commitment can still be changed to
        // Approved here.
        if (newCommitmentStatus == PayrollCommitmentStatus.None || entity.CommitmentStatus == PayrollCommitmentStatus.Approved
            || entity.CommitmentStatus == newCommitmentStatus)
        {
            throw new InvalidPayrollCommitmentStatusException();
        }

        // Only a change to Disapproved touches the balance. It credits the total amount back and
        // resets the gateway status to its initial value. Approved just records the time.
        var isBalanceChanged = false;
        using (await _customerBalanceCalculator.TryLockCustomerBalance(entity.CustomerId, publisherId))
        {
            var now = DateTime.UtcNow;
            if (newCommitmentStatus == PayrollCommitmentStatus.Disapproved)
            {
                entity.CommitmentStatus = PayrollCommitmentStatus.Disapproved;
                entity.LastStatusInGateway = PayrollGatewayStatus.InitStatus;
                entity.CommittedAt = now;
                entity.UpdatedAt = now;

                await _customerBalanceCalculator.IncrementCustomerBalance(entity.CustomerId, entity.Currency,
                    entity.GetTotalAmount, publisherId);

                isBalanceChanged = true;
            }
            else
            {
                entity.CommitmentStatus = PayrollCommitmentStatus.Approved;
                entity.CommittedAt = now;
                entity.UpdatedAt = now;
            }
            
            // Saving happens inside the balance lock. The Command follows the save, so the change
            // it reports is already stored.
            await _dbContext.SaveChangesAsync();

            if (isBalanceChanged)
            {
                await _mediator.Send(new Command(entity.PublisherId, entity.CustomerId, entity.Currency));
            }
        }
    }

    /// <exception cref="InvalidPayrollStatusException"></exception>
    private async Task ChangePayrollCheckStatus(DbPayroll entity, PayrollCheckStatus newCheckStatus, Guid publisherId)
    {
        // Disapproved is final. Approved is final only once CheckedAt is set, so a payroll that is
        // Approved but unchecked can still be checked.
        if (entity.CheckStatus == PayrollCheckStatus.Disapproved)
        {
            throw new InvalidPayrollStatusException();
        }

        if (entity.CheckedAt != null)
        {
            if (entity.CheckStatus == PayrollCheckStatus.Approved)
            {
                throw new InvalidPayrollStatusException();
            }
        }
        
        // The fraud checks run before any field changes, so a refusal leaves the entity untouched.
        await CheckFraudReports(entity,newCheckStatus,publisherId);
        entity.CheckedAt = DateTime.UtcNow;
        entity.CheckStatus = newCheckStatus;
        entity.UpdatedAt = DateTime.UtcNow;
        
        if (entity.CheckStatus == PayrollCheckStatus.Approved)
        {
            // The event is published before SaveChangesAsync. By this point CheckedAt and Approved
            // are set, so the guard in PublishPayrollForExecution passes.
            await PublishPayrollForExecution(entity);
        }

        await _dbContext.SaveChangesAsync();
    }

/// <exception cref="InvalidPayrollStatusException" />
    private Task PublishPayrollForExecution(DbPayroll entity)
    {
        // Requires both CheckedAt and an Approved check status. An unchecked payroll, or one
        // checked with another status, throws InvalidPayrollStatusException instead of being
        // published.
        if (entity.CheckedAt == null || entity.CheckStatus != PayrollCheckStatus.Approved)
        {
            throw new InvalidPayrollStatusException();
        }

        return _busPublisher.Publish(new PayrollCreatedEvent(entity.Id, entity.CustomerId, entity.Currency,
            entity.Destination, entity.Gateway, entity.PublisherId, entity.DestinationProperties));
    }

    /// <summary>
    /// Loads the publisher's fraud reports whose value matches the customer id or destination of
    /// the payroll they reference. The query is not limited to the payrolls on the page. Aggregated
    /// results are then attached to the matching DTOs.
    /// </summary>
    private async Task AddFraudReportsToDto(IReadOnlyCollection<PayrollDto> payrolls, Guid publisherId)
    {
        var fraudReports = await _dbContext.FraudReports.NotDeleted()
            .Where(c => (c.Value == _dbContext.Payrolls.FirstOrDefault(b=> b.Id == c.ReferenceId)!.CustomerId ||
                        c.Value ==  _dbContext.Payrolls.FirstOrDefault(b=> b.Id == c.ReferenceId)!.Destination )
                        && c.PublisherId == publisherId)
            .Select(fr => new FraudReport
            {
                Id = fr.ReferenceId,
                PublisherId = (Guid) fr.PublisherId!,
                Level = fr.Level,
                Value = fr.Value,
                CreatedAt = fr.CreatedAt
            }).ToListAsync();

        // Payrolls are grouped under both keys because one report value can be a customer id for
        // some payrolls and a destination for others.
        var payrollsByCustomerId = payrolls
            .GroupBy(x => x.CustomerId)
            .Select(x => new { x.Key, List = x.ToImmutableList() })
            .ToImmutableDictionary(x => x.Key, x => x.List);

        var payrollsByDestination = payrolls
            .GroupBy(x => x.Destination)
            .Select(x => new { x.Key, List = x.ToImmutableList() })
            .ToImmutableDictionary(x => x.Key, x => x.List);

        var aggregatedFraudReports = payrolls.Select(x => new SafeFraudReportAggregation.FraudReportInfoProvider(x)).AggregateFraudReports(fraudReports);
        
        // A payroll matched under both its customer id and its destination keeps whichever report
        // is assigned last in the loop.
        foreach (var (value, fraudReport) in aggregatedFraudReports)
        {
            if (payrollsByCustomerId.ContainsKey(value))
            {
                foreach (var id in payrollsByCustomerId[value])
                {
                    id.FraudReports = fraudReport;
                }
            }
            if (payrollsByDestination.ContainsKey(value))
            {
                foreach (var id in payrollsByDestination[value])
                {
                    id.FraudReports = fraudReport;
                }
            }
        }
    }

    /// <summary>
    /// Copies the stored fields, works out one page status from the timestamps, and attaches the
    /// customer's statistics when a row exists.
    /// </summary>
    private async Task<PayrollDto> StorageEntityToDto(PayrollWithCustomerStatistic entity)
    {
        var result = new PayrollDto
        {
            Id = entity.Id,
            PublisherId = entity.PublisherId,
            CreatedAt = entity.CreatedAt,
            UpdatedAt = entity.UpdatedAt,
            CheckedAt = entity.CheckedAt,
            CheckStatus = entity.CheckStatus,
            CustomerId = entity.CustomerId,
            Currency = entity.Currency,
            Amount = entity.Amount,
            Commission = entity.Commission,
            Compensation = entity.Compensation,
            ExecutedAt = entity.ExecutedAt,
            CommittedAt = entity.CommittedAt,
            CommitmentStatus = entity.CommitmentStatus,
            Status = PayrollPageItemStatus.New,
            Destination = entity.Destination,
            Gateway = entity.Gateway,
            LastStatusInGateway = entity.LastStatusInGateway
        };

        // Later stages win. Check status applies only once CheckedAt is set, execution then
        // overrides it, and commitment overrides both. For example, checked Approved, executed and
        // committed Approved gives Paid. A Disapproved commitment gives Rejected.
        if (result.CheckedAt != null)
        {
            switch (result.CheckStatus)
            {
                case PayrollCheckStatus.Approved:
                    result.Status = PayrollPageItemStatus.Approved;
                    break;
                case PayrollCheckStatus.Disapproved:
                    result.Status = PayrollPageItemStatus.Disapproved;
                    break;
            }
        }

        if (result.ExecutedAt != null)
        {
            result.Status = PayrollPageItemStatus.Executed;
        }

        if (result.CommittedAt != null)
        {
            switch (result.CommitmentStatus)
            {
                case PayrollCommitmentStatus.Approved:
                    result.Status = PayrollPageItemStatus.Paid;
                    break;
                case PayrollCommitmentStatus.Disapproved:
                    result.Status = PayrollPageItemStatus.Rejected;
                    break;
            }
        }

        // This runs one query per payroll. When no statistics row exists, CustomerStatistics is
        // left unset.
        var customerStatistic = await _dbContext.CustomerStatistic.FirstOrDefaultAsync(o => o.CustomerId == entity.CustomerId && o.PublisherId == entity.PublisherId);
        if (customerStatistic != null)
        {
            result.CustomerStatistics = new CustomerStatistics
            {
                TotalScansCount = customerStatistic.TotalScansCount,
                LastWeekAverageDayScansCount = customerStatistic.LastWeekAverageDayScansCount,
                TotalReceiptsCount = customerStatistic.TotalReceiptsCount,
                LastWeekAverageDayReceiptsCount = customerStatistic.LastWeekAverageDayReceiptsCount,
                TotalCashback = string.IsNullOrWhiteSpace(customerStatistic.TotalCashback)
                    ? null
                    : _totalCashbacksConverter.Deserialize(customerStatistic.TotalCashback),
                RewardablePositionsOfTotalPercent = customerStatistic.RewardablePositionsOfTotalPercent,
                PublisherId = customerStatistic.PublisherId
            };
        }

        return result;
    }

    private static bool IsPayrollApproved(IPayroll payrollEntity)
    {
        // True once any of the check, execution or commit times is set.
        return payrollEntity.CheckedAt != null || payrollEntity.ExecutedAt != null || payrollEntity.CommittedAt != null;
    }
    
    private async Task PayrollDeleteCheckFraudReports(IPayroll entity, Guid publisherId)
    {
        // Deletion is blocked by a violet report on the customer id. Reports on the destination do
        // not block it.
        var fraud = await _dbContext.FraudReports.NotDeleted().FirstOrDefaultAsync(
            c => c.Value == entity.CustomerId
                 && c.PublisherId == publisherId
                 && c.Level == "violet");

        if (fraud is not null)
        {
            throw new ValidationException(
                "Cannot delete if the fraud level is violet",
                new List<ValidationFailure>
                {
                    new("@", "cannotDeleteVioletFraud"),
                });
        }
    }
    
    private async Task CheckFraudReports(IPayroll entity, PayrollCheckStatus newCheckStatus, Guid publisherId)
    {
        // Only Approved and Disapproved are checked. Any other target status passes with no fraud
        // lookup.
        switch (newCheckStatus)
        {
            case PayrollCheckStatus.Approved:
                await PayrollApproveCheckFraudReports(entity, publisherId);
                break;
            case PayrollCheckStatus.Disapproved:
                await PayrollDisapproveCheckFraudReports(entity, publisherId);
                break;
        }
        
    }
    
    private async Task PayrollApproveCheckFraudReports(IPayroll entity, Guid publisherId)
    {
        // Approval is blocked by a red or violet report on either the customer id or the
        // destination.
        var fraud = await _dbContext.FraudReports.NotDeleted().FirstOrDefaultAsync(
            c => (c.Value == entity.CustomerId || c.Value == entity.Destination)
                 && c.PublisherId == publisherId && (c.Level == "red" || c.Level == "violet"));

        if (fraud is not null)
        {
            throw new InvalidPayrollFraudLevelException("Cannot approve if the fraud level is red or violet");
        }
    }

    private async Task PayrollDisapproveCheckFraudReports(IPayroll entity, Guid publisherId)
    {
        // Disapproval is blocked only by a violet report, and only one on the customer id.
        var fraud = await _dbContext.FraudReports.NotDeleted().FirstOrDefaultAsync(
            c => c.Value == entity.CustomerId
                 && c.PublisherId == publisherId
                 && c.Level == "violet");

        if (fraud is not null)
        {
            throw new InvalidPayrollFraudLevelException("Cannot disapprove if the fraud level is violet");
        }
    }
}
