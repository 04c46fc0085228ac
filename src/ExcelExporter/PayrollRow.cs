/*
 * Flat row shape for exporting payrolls to a spreadsheet: each ColumnName attribute sets the
 * header of its column, and FormattedDateTime marks the timestamps that the Excel writing code
 * should write in a formatted form.
 */
using Core.ExcelProcessing;
using Core.ExcelProcessing.Writing;

namespace PublisherBackend.PayrollManagement.ExcelExporter;

public class PayrollRow
{
    /// <summary>
    /// Has no ColumnName attribute, unlike every other property here.
    /// </summary>
    public Guid Id { get; set; }

    [ColumnName("Статус")]
    public string Status { get; set; }

    [ColumnName("Покупатель")]
    public string CustomerId { get; set; }

    [ColumnName("Адрес")]
    public string Destination { get; set; }

    [ColumnName("Сумма")]
    public decimal Amount { get; set; }

    [ColumnName("Комиссия")]
    public decimal Commission { get; set; }


    /// <summary>
    /// Nullable, unlike Amount and Commission, so a row can carry no compensation value.
    /// </summary>
    [ColumnName("Компенсация")]
    public decimal? Compensation { get; set; }


    [ColumnName("Дата создания")]
    [FormattedDateTime]
    public DateTime CreatedAt { get; set; }

    [ColumnName("Дата проверки")]
    [FormattedDateTime]
    public DateTime? CheckedAt { get; set; }

    [ColumnName("Дата отправки в ПС")]
    [FormattedDateTime]
    public DateTime? CommittedAt { get; set; }

    [ColumnName("Дата обработки в ПС")]
    [FormattedDateTime]
    public DateTime? ExecutedAt { get; set; }

    [ColumnName("Дата обновления")]
    [FormattedDateTime]
    public DateTime UpdatedAt { get; set; }

    [ColumnName("Способ вывода")]
    public string Gateway { get; set; }
}
