namespace PublisherBackend.PayrollManagement.Currency
{
    /// <summary>
    /// Локализация документа
    /// </summary>
    public class DocumentLocalization
    {
        /// <summary>
        /// Локация пользователя, в которую входит чек
        /// </summary>
        public string? LocalityId { get; set; }
        
        /// <summary>
        /// Идентификатор языка
        /// </summary>
        public string? LanguageId { get; set; }
    }
}
