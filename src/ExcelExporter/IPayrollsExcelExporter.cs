using Core.ExcelProcessing;

namespace PublisherBackend.PayrollManagement.ExcelExporter;

/// <summary>
/// Exports a publisher's payrolls (argument: the publisher id) to an .xlsx file.
/// </summary>
public interface IPayrollsExcelExporter
{
    Task<ExcelFile> Export(GetPayrollsPageRequest request, object? argument = null, CancellationToken ct = default);
}
