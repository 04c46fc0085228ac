namespace PublisherBackend.PayrollManagement.Currency
{
    /// <summary>
    /// Позиция в документе
    /// </summary>
    public class DocumentItem
    {
        /// <summary>
        /// Название товара или услуги согласно карточке на бирже.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// Фиксированная стоимость позиции в копейках, включая НДС и скидки.
        /// </summary>
        public long Total { get; set; }
        
        /// <summary>
        /// Количество товара или услуги.
        /// </summary>
        public float? Quantity { get; set; }
        
        /// <summary>
        /// Фиксированная цена единицы товара или услуги в копейках, включая НДС и скидки.
        /// </summary>
        public long? Price { get; set; }
        
        /// <summary>
        /// Коллекция свойств
        /// </summary>
        public IReadOnlyDictionary<string, object?> Properties { get; set; }
    }
}
