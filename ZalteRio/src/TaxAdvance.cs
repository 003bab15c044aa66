using System;

namespace ZalteRio
{
    /// <summary>حركة عربون مأخوذة للتقرير الضريبي: النوع والفرع والمستند والمرجع والمبالغ بالقرش.</summary>
    public sealed class TaxAdvance
    {
        // أنواع الحركة
        public const string Take = "take", Use = "use", Credit = "credit",
            Forfeit = "forfeit", Markup = "markup", MarkupBack = "markup_back",
            UseBack = "use_back",
            MarkupExempt = "markup_exempt", MarkupExemptBack = "markup_exempt_back";
        public DateTime Day;
        public string Kind = Take;
        public string Branch = "";
        public string Doc = "";
        public string Ref = "";
        public long VatPctH;
        public long Total, Vat;
        /// <summary>+1 للأخذ والهامش وردّ الاستخدام، 0 للمصادرة والهامش المعفى وردّه،
        /// −1 لما سواها.</summary>
        public int Sign
        {
            // A sign of 0 marks kinds that are counted but do not change the advance balance; any
            // unknown kind falls to -1.
            get { return Kind == Take || Kind == Markup || Kind == UseBack ? 1
                : Kind == Forfeit || Kind == MarkupExempt || Kind == MarkupExemptBack ? 0 : -1; }
        }
    }
}
