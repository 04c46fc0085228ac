/*
 * Holds two card definitions of one nested type, each with mask, synonym and account number
 * strings.
 */
namespace PublisherBackend.PayrollManagement;

public class PayrollProperties
{
    public YaKassaCardDef YaKassaCard { get; set; }
    public YaKassaCardDef YKassaCard { get; set; }

    public class YaKassaCardDef
    {
        public string Mask { get; set; }
        public string Synonym { get; set; }
        public string AccountNumber { get; set; }
    }
}
