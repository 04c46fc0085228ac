/*
 * Produces the rows and the file name for an Excel export of one publisher's payrolls, with the
 * publisher id passed in as the untyped argument. GetRows stamps that id onto the request,
 * validates it, and picks a query path by sort option. It then loads the matching payrolls and
 * maps each one to a PayrollRow with normalized amounts, Moscow-time dates and Russian labels for
 * gateway and status. GetFileName combines the publisher name from the config hub with the
 * earliest and latest creation times among payrolls already tracked by the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Model.Enums;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Views;
using Core.Contracts.Http;
using Core.ExcelProcessing;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore.Http;
using PublisherBackend.Extensions;

namespace PublisherBackend.PayrollManagement.ExcelExporter;

public class PayrollsExcelExporter : BaseExcelExporter<GetPayrollsPageRequest, PayrollRow>, IPayrollsExcelExporter
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IValidator<GetPayrollsPageRequest> _getPayrollsPageRequestValidator;
    private readonly IConfigHubClient _configHub;

    public PayrollsExcelExporter(
        PublisherBackendDbContext dbContext,
        IValidator<GetPayrollsPageRequest> getPayrollsPageRequestValidator,
        IConfigHubClient configHub)
    {
        _dbContext = dbContext;
        _getPayrollsPageRequestValidator = getPayrollsPageRequestValidator;
        _configHub = configHub;
    }

    /// <summary>
    /// Money values are normalized with ToNormalPrice, and a missing compensation stays null rather
    /// than becoming zero. Every timestamp is converted to Moscow time, and unset optional dates
    /// stay null.
    /// </summary>
    protected override async Task<IReadOnlyCollection<PayrollRow>> GetRows(
        GetPayrollsPageRequest request,
        object? argument = null,
        CancellationToken ct = default)
    {
        // The argument must be a non-null boxed Guid; any other type fails the cast on the next
        // line.
        argument.NotNull(nameof(argument));

        var publisherId = (Guid)argument;
        // PublisherId is overwritten before validation, so the validator and both query paths see
        // the argument's publisher, not whatever the caller put in the request.
        request.PublisherId = publisherId;

        await _getPayrollsPageRequestValidator.ValidateAndThrowAsync(request, ct);

        IQueryable<PayrollWithCustomerStatistic> queryable;
        // Sorting by total cashback needs the currency-specific query, which takes the sort
        // direction itself and defaults to descending when none is given. Request filters are
        // applied after that query.
        if (request.SortBy == GetPayrollsPageRequest.PayrollsSortOptions.TotalCashback)
        {
            queryable = _dbContext
                .GetPayrollsWithCustomerStatisticsOrderedByCurrency(request.PublisherId, request.TotalCashbackCurrency, request.FraudLevels, request.DestinationFraudLevels, request.SortDirection ?? SortOptionsDirection.Desc)
                .FilterByRequest(request);
        }
        else
        {
            // Every other sort option filters first, then joins customer statistics, and applies
            // the requested sort last.
            queryable = _dbContext
                .GetPayrollsWithCustomerStatistics(request)
                .FilterByRequest(request)
                .JoinCustomerStatistic(_dbContext)
                .SortWithOptions(request);
        }

        // The publisher filter from the argument is applied on top of the request filters, so rows
        // from another publisher never reach the file.
        var payrolls = await queryable
            .Where(x => x.PublisherId == publisherId)
            .ToListAsync(ct);

        // A gateway with no arm in the switch throws ArgumentOutOfRangeException and aborts the
        // whole export, so a new PayrollGateway member needs a label here. Status arms are tried
        // top to bottom and the first match wins. For example, ExecutedAt set with CheckStatus
        // Confirmed yields "Отправлен в ПС". A row with CommittedAt set but a CommitmentStatus
        // other than Committed or Declined falls through to the ExecutedAt test.
        return payrolls
            .Select(payroll => new PayrollRow
            {
                Id = payroll.Id,
                CustomerId = payroll.CustomerId,
                Destination = payroll.Destination,
                Amount = payroll.Amount.ToNormalPrice(),
                Commission = payroll.Commission.ToNormalPrice(),
                Compensation = payroll.Compensation.HasValue == false ? null : payroll.Compensation.ToNormalPrice(),
                CreatedAt = payroll.CreatedAt.ToMoscowTimeZone(),
                CheckedAt = payroll.CheckedAt?.ToMoscowTimeZone(),
                CommittedAt = payroll.CommittedAt?.ToMoscowTimeZone(),
                ExecutedAt = payroll.ExecutedAt?.ToMoscowTimeZone(),
                UpdatedAt = payroll.UpdatedAt.ToMoscowTimeZone(),
                Gateway = payroll.Gateway switch
                {
                    PayrollGateway.YaPhone => "Я.Касса Телефон",
                    PayrollGateway.YaMoney => "Я.Касса Деньги",
                    PayrollGateway.CityTroika => "Тройка.Город",
                    PayrollGateway.Perekrestok => "Перекрёсток",
                    PayrollGateway.Mts => "МТС",
                    PayrollGateway.LetyShops => "LetyShops",
                    PayrollGateway.Beeline => "Билайн",
                    PayrollGateway.Charity => "Благотворительность",
                    PayrollGateway.Unknown => "Неизвестный",
                    PayrollGateway.QiwiPhone => "Qiwi phone",
                    PayrollGateway.QiwiWallet => "Qiwi wallet",
                    PayrollGateway.CustomerApiBalance => "Api пользовательского баланса",
                    PayrollGateway.Tele2 => "Теле2",
                    PayrollGateway.Backit => "Backit",
                    PayrollGateway.YaCard => "Я.Касса карта",
                    PayrollGateway.CheckScan => "Check scan",
                    PayrollGateway.Skrepka => "Skrepka",
                    PayrollGateway.Pyatorka => "Пятёрочка",
                    PayrollGateway.Odnoklassniki => "Одноклассники",
                    PayrollGateway.Fake => "Фейковый шлюз",
                    PayrollGateway.LukoilCard => "Карта Лукоил",
                    PayrollGateway.YaWallet => "ЮМани кошелек",
                    PayrollGateway.YaBankCard => "ЮМани банковская карта",
                    PayrollGateway.YaBankSbp => "ЮМани система быстрых платежей",
                    PayrollGateway.ECommPay => "ЕКомПэй",
                    PayrollGateway.Megafon => "Мегафон",
                    PayrollGateway.QiwiTerminalBankCard => "Qiwi terminal банковская карта",
                    PayrollGateway.QiwiTerminalPhone => "Qiwi terminal phone",
                    PayrollGateway.RussianStandartCard => "Русский Стандарт",
                    PayrollGateway.QiwiBankCardTopUp => "Qiwi Bank Card Top Up",
                    PayrollGateway.TinkoffCards => "Тинькофф СПб",
                    PayrollGateway.MnogoRu => "Mnogo Ru",
                    PayrollGateway.LoonaVtb => "Loona (ВТБ)",
                    PayrollGateway.RoyalClub => "Royal Club",
                    PayrollGateway.BeelineAsyncCode => "Билайн новая интеграция",
                    PayrollGateway.QiwiBankCardTopUpPan => "Qiwi terminal банковская карта c PAN",
                    PayrollGateway.SolarStaff => "SolarStaff площадка для фрилансеров",
                    _ => throw new ArgumentOutOfRangeException(nameof(payroll.Gateway), "Unknown payment gateway specified.")
                },
                Status = payroll switch
                {
                    { CommittedAt: { }, CommitmentStatus: PayrollCommitmentStatus.Committed } => "Оплачен в ПС",
                    { CommittedAt: { }, CommitmentStatus: PayrollCommitmentStatus.Declined } => "Отклонен в ПС",
                    { ExecutedAt: { } } => "Отправлен в ПС",
                    { CheckedAt: { }, CheckStatus: PayrollCheckStatus.Confirmed } => "Подтвержден оператором",
                    { CheckedAt: { }, CheckStatus: PayrollCheckStatus.Declined } => "Отклонен оператором",
                    _ => "Новый"
                }
            })
            .ToArray();
    }

    /// <summary>
    /// Reads only the Payrolls entities already tracked by this context, so no database query runs
    /// for the dates. If none are tracked for this publisher, both dates are null and the name has
    /// empty date slots.
    /// </summary>
    protected override async Task<string> GetFileName(object? argument = null)
    {
        argument.NotNull(nameof(argument));

        var publisherId = (Guid)argument;

        var firstPayroll = _dbContext.Payrolls.Local
            .Where(o => o.PublisherId == publisherId)
            .MinBy(o => o.CreatedAt)?.CreatedAt.ToMoscowTimeZone();

        var lastPayroll = _dbContext.Payrolls.Local
            .Where(o => o.PublisherId == publisherId)
            .MaxBy(o => o.CreatedAt)?.CreatedAt.ToMoscowTimeZone();

        // The display name is read from the config hub under the publisherName key for this
        // publisher.
        var publisherName = await _configHub.GetString("publisherName", publisherId);

        var prefix = firstPayroll?.ToString(Defaults.Default24HourDateTimeFormat);
        var postfix = lastPayroll?.ToString(Defaults.Default24HourDateTimeFormat);

        // For example, with both dates known the result is "<name> - Платежи - <first> -
        // <last>.xlsx", and both dates use the default 24-hour format.
        return $"{publisherName} - Платежи - {prefix} - {postfix}.xlsx";
    }
}
