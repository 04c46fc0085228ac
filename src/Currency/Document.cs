namespace PublisherBackend.PayrollManagement.Currency
{
    /// <summary>
    /// Документ
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Тип документа
        /// </summary>
        public DocumentType Type { get; set; }

        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Валюта документа
        /// </summary>
        public string? Currency { get; set; }

        /// <summary>
        /// Итоговая сумма
        /// </summary>
        public long Total { get; set; }
        
        /// <summary>
        /// Локализация
        /// </summary>
        public DocumentLocalization? Localization { get; set; }

        /// <summary>
        /// Позиции документа
        /// </summary>
        public IReadOnlyCollection<DocumentItem> Items { get; set; }

        /// <summary>
        /// Набор свойств
        /// </summary>
        public IReadOnlyDictionary<string, object?> Properties { get; set; }
    }
}
