using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>قيد ضريبي من فاتورة مسجّلة (بيع أو إلغاء أو إرجاع)، والمبالغ بالقرش.
    /// ضريبة القيمة المضافة والخدمة مستقلتان في القيد، ونسبة الضريبة نسبة الفاتورة نفسها.</summary>
    public sealed class TaxEntry
    {
        /// <summary>
        /// Any kind other than VOID or RETURN counts as a sale, including unknown values.
        /// </summary>
        public string Kind = "SALE";          // SALE | VOID | RETURN
        public DateTime Day;
        public int ReceiptNo, RefNo;
        public string Number = "", RefNumber = "";
        /// <summary>الفرع؛ فارغ افتراضياً، ولا يضبطه Of().</summary>
        public string Branch = "";
        /// <summary>
        /// Stored as an integer so the rate can be used as a dictionary key without decimal
        /// rounding.
        /// </summary>
        public long VatPctH;                  // hundredths of a percent (14% = 1400)
        public long Total, Vat, Service;      // قرش
        public readonly List<KeyValuePair<string, long>> Lines = new List<KeyValuePair<string, long>>();
        /// <summary>حالة التصديق الإلكتروني للفاتورة؛ فارغ افتراضياً.</summary>
        public string Eta = "";

        /// <summary>بيع ما لم يكن إلغاءً أو إرجاعاً.</summary>
        public bool IsSale
        {
            get { return Kind != "VOID" && Kind != "RETURN"; }
        }

        /// <summary>بناء قيد من فاتورة مسجّلة. RefNo/RefNumber للإرجاع.</summary>
        public static TaxEntry Of(Sale s)
        {
            var e = new TaxEntry();
            // A null kind defaults to SALE.
            e.Kind = s.Kind ?? "SALE";
            e.Day = s.Time.Date;
            e.ReceiptNo = s.ReceiptNo;
            e.RefNo = s.RefNo;
            e.Number = s.Number ?? "";
            e.RefNumber = s.RefNumber ?? "";
            // A zero or negative percentage is stored as 0, which the report shows as no tax.
            e.VatPctH = s.VatPercent > 0 ? Money.ToPctHundredths(s.VatPercent) : 0;
            e.Total = Money.ToMinor(s.Total);
            e.Vat = Money.ToMinor(s.Vat);
            e.Service = Money.ToMinor(s.Service);
            foreach (var ln in s.Lines)
                e.Lines.Add(new KeyValuePair<string, long>(ln.Category ?? "", Money.ToMinor(ln.Total)));
            return e;
        }
    }
}
