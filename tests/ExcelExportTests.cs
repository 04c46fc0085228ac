/*
 * Tests the Excel export of a publisher's payrolls through IPayrollsExcelExporter, resolved from
 * the host by Export. It checks the file name, the header row and one row per payroll of that
 * publisher. It also checks status and gateway texts, amounts turned from minor units into
 * decimals, and dates shown in Moscow time. A second test checks that a fraud-level filter keeps
 * only the payrolls named by a matching report.
 */
using ClosedXML.Excel;
using PublisherBackend.Model.Enums;
using PublisherBackend.PayrollManagement.ExcelExporter;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.PayrollManagement.Tests;

[Collection(nameof(PayrollCollection))]
public class ExcelExportTests(TestHost host)
{
    [Fact]
    public async Task Export_writes_one_row_per_payroll_with_normal_prices_and_Moscow_dates()
    {
        var publisherId = host.AddPublisher();
        // 123_456 and 1_250 come out as 1234.56 and 12.5. 21:30 UTC on 1 December shows as 00:30
        // on 2 December, three hours later.
        var paid = TestHost.NewPayroll(publisherId, "c-1", 123_456, "4100-1", createdAt: new DateTime(2026, 12, 1, 21, 30, 0, DateTimeKind.Utc));
        paid.Commission = 1_250;
        paid.CommittedAt = paid.CreatedAt;
        paid.CommitmentStatus = PayrollCommitmentStatus.Paid;
        var declined = TestHost.NewPayroll(publisherId, "c-2", 500, gateway: PayrollGateway.PhoneQiwi);
        declined.CheckedAt = DateTime.UtcNow;
        declined.CheckStatus = PayrollCheckStatus.Disapproved;
        // The third payroll belongs to another publisher, so with the header the sheet ends at row
        // 3.
        await host.Store(paid, declined, TestHost.NewPayroll(Guid.NewGuid(), "c-1"));

        // Sorting by amount puts the 500 declined payroll in row 2, before the 123_456 one.
        var file = await Export(new GetPayrollsPageRequest { SortBy = GetPayrollsPageRequest.PayrollsSortOptions.Amount }, publisherId);

        Assert.EndsWith(".xlsx", file.FileName);
        Assert.StartsWith("Test publisher - Платежи", file.FileName);
        var sheet = new XLWorkbook(new MemoryStream(file.Content)).Worksheet(1);
        Assert.Equal(["Id", "Статус", "Покупатель", "Адрес", "Сумма", "Комиссия", "Компенсация", "Дата создания"],
            sheet.Row(1).Cells(1, 8).Select(x => x.GetString()));
        Assert.Equal(3, sheet.LastRowUsed()!.RowNumber());
        // Column 13 holds the gateway's display name.
        Assert.Equal(("Отклонен оператором", "Qiwi phone"), (sheet.Cell(2, 2).GetString(), sheet.Cell(2, 13).GetString()));
        var row = sheet.Row(3);
        Assert.Equal(("Оплачен в ПС", "c-1", 1234.56, 12.5), (row.Cell(2).GetString(), row.Cell(3).GetString(), row.Cell(5).GetDouble(), row.Cell(6).GetDouble()));
        Assert.Equal(("02.12.2026 00:30:00", "ЮМани система быстрых платежей"), (row.Cell(8).GetString(), row.Cell(13).GetString()));
    }

    [Fact]
    public async Task Export_filters_by_fraud_level_within_the_exported_publisher()
    {
        var publisherId = host.AddPublisher();
        var red = TestHost.NewPayroll(publisherId, "c-1");
        // The red report names only c-1's payroll, so the filtered sheet holds the header and that
        // one row.
        await host.Store(red, TestHost.NewPayroll(publisherId, "c-2"),
            TestHost.NewReport(publisherId, "c-1", "red", red.Id));

        var file = await Export(new GetPayrollsPageRequest { FraudLevels = ["red"] }, publisherId);

        var sheet = new XLWorkbook(new MemoryStream(file.Content)).Worksheet(1);
        Assert.Equal(2, sheet.LastRowUsed()!.RowNumber());
        Assert.Equal(red.Id.ToString(), sheet.Cell(2, 1).GetString());
    }

    private Task<Core.ExcelProcessing.ExcelFile> Export(GetPayrollsPageRequest request, Guid publisherId) =>
        host.Run<IPayrollsExcelExporter, Core.ExcelProcessing.ExcelFile>(x => x.Export(request, publisherId));
}
