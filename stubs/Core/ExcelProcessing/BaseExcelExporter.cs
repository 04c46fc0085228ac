// Replacement of the maker's Core.ExcelProcessing (not available here): writes rows to an .xlsx with ClosedXML.
using System.Reflection;
using ClosedXML.Excel;
using Core.ExcelProcessing.Writing;
using Core.Extensions;

namespace Core.ExcelProcessing
{
    public sealed record ExcelFile(string FileName, byte[] Content);

    /// <summary>
    /// One header row from [ColumnName] (else the property name), then one row per item;
    /// [FormattedDateTime] cells use Defaults.Default24HourDateTimeFormat.
    /// </summary>
    public abstract class BaseExcelExporter<TRequest, TRow>
    {
        private static readonly PropertyInfo[] Columns = typeof(TRow).GetProperties(BindingFlags.Public | BindingFlags.Instance);

        public async Task<ExcelFile> Export(TRequest request, object? argument = null, CancellationToken ct = default)
        {
            var rows = await GetRows(request, argument, ct);
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Sheet1");
            for (var column = 0; column < Columns.Length; column++)
            {
                sheet.Cell(1, column + 1).Value = Columns[column].GetCustomAttribute<ColumnNameAttribute>()?.Name ?? Columns[column].Name;
            }

            var rowNumber = 2;
            foreach (var row in rows)
            {
                for (var column = 0; column < Columns.Length; column++)
                {
                    var cell = sheet.Cell(rowNumber, column + 1);
                    var value = Columns[column].GetValue(row);
                    cell.Value = value switch
                    {
                        null => Blank.Value,
                        DateTime date when Columns[column].IsDefined(typeof(FormattedDateTimeAttribute)) =>
                            date.ToString(Defaults.Default24HourDateTimeFormat),
                        _ => XLCellValue.FromObject(value)
                    };
                }

                rowNumber++;
            }

            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return new ExcelFile(await GetFileName(argument), stream.ToArray());
        }

        protected abstract Task<IReadOnlyCollection<TRow>> GetRows(TRequest request, object? argument = null, CancellationToken ct = default);

        protected abstract Task<string> GetFileName(object? argument = null);
    }
}

namespace Core.ExcelProcessing.Writing
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ColumnNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FormattedDateTimeAttribute : Attribute;
}
