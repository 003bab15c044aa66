/*
 * Holds one built e-invoice: its total, JSON, uuid and issue stamp.
 */
namespace ZalteRio
{
    public class EtaDocument
    {
        public decimal Total;
        public string Json = "";
        public string Uuid = "";
        public string Issued = "";
    }
}
