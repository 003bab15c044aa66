using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>A price-over-net label for one weighed packet: what prints, and the barcode
    /// that rings the right amount when scanned.</summary>
    public sealed class WeighLabel
    {
        public string Pid = "";
        public string Name = "";
        public string Net = "";
        public decimal Qty;
        public string UnitPrice = "";
        public decimal Price;
        public string Total = "";
        public decimal Amount;
        /// <summary>The printed barcode ("" when it could not be encoded).</summary>
        public string Code = "";
        public DateTime Packed;
        public DateTime BestBefore = DateTime.MinValue;
        public string BestBeforeText = "";
        public string Error = "";
        /// <summary>Printable rows.</summary>
        public List<string> Lines = new List<string>();

        public bool Ok { get { return Error.Length == 0; } }

        /// <summary>Name, net weight and best-before in one line.</summary>
        public string NameLine { get { return Name + " · " + Net + (BestBeforeText.Length > 0 ? " · " + BestBeforeText : ""); } }

        /// <summary>The label record, so it can be stored or repeated without the product.</summary>
        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj()
                .Set("pid", Pid).Set("name", Name).Set("net", Net)
                .Set("unit_price", UnitPrice).Set("total", Total).Set("code", Code)
                .Set("qty", Money.ToThousandths(Qty))   // three decimals, no binary drift
                .Set("price", Money.ToMinor(Price))     // 2dp value → integer minor (exact)
                .Set("amount", Money.ToMinor(Amount))
                .Set("packed", Fmt.Date(Packed));
            if (BestBefore > DateTime.MinValue) o.Set("best_before", Fmt.Date(BestBefore));
            if (Error.Length > 0) o.Set("error", Error);
            o.Set("lines", Lines);
            return o;
        }
    }

    public static class WeighLabels
    {
        public const string ErrNoPlu = "wgt_err_label_no_plu";

        /// <summary>Build a label for one packet: net weight, unit price, the amount the shop
        /// charges, the printed barcode, and an optional best-before date.</summary>
        public static WeighLabel Build(Product p, WeighItem item, decimal net, decimal price,
            DateTime packed, ScaleLayout layout, IList<WeighUnit> custom, string locale)
        {
            WeighLabel w = new WeighLabel();
            if (p == null) { w.Error = WeighEntry.ErrEmpty; return w; }
            w.Pid = p.Id;
            w.Name = p.Name ?? "";
            if (!p.ByWeight) { w.Error = WeighEntry.ErrNotWeighed; return w; }
            if (net <= 0m) { w.Error = WeighEntry.ErrEmpty; return w; }
            if (price <= 0m) { w.Error = WeighEntry.ErrNoPrice; return w; }
            if (Fmt.IsBlank(p.Barcode) || !ProductRules.IsScaleItem(p) || p.Barcode.Trim().Length >= 13)
            { w.Error = ErrNoPlu; return w; }

            string pu = WeighEntry.ProductUnit(p, custom);
            w.Qty = WeighUnits.Round(net);
            w.Price = price;
            w.Amount = Money.Round(w.Qty * price);
            w.Packed = packed.Date;
            if (item != null && item.ShelfDays > 0) w.BestBefore = w.Packed.AddDays(item.ShelfDays);

            // The printed barcode carries the amount, or the net weight in kg for weight layouts.
            string fail;
            decimal netForCode = w.Amount;
            if (layout != null && layout.Kind == "weight") {
                if (!WeighUnits.Convert(w.Qty, pu, "kg", custom, out netForCode))
                    { w.Error = "wgt_err_label_unit"; return w; }
            }
            w.Code = ScaleLayouts.Encode(layout, p.Barcode, netForCode, out fail) ?? "";
            if (fail.Length > 0) { w.Error = fail; return w; }

            string unitLabel = WeighUnits.Label(pu, locale, custom);
            w.Net = WeighUnits.Qty3(w.Qty, pu, custom) + " " + unitLabel;
            w.UnitPrice = Fmt.Money(price) + "/" + unitLabel;
            w.Total = Fmt.Money(w.Amount);
            w.Lines.Add(w.Name);
            w.Lines.Add(WeighEntry.Word("wgt_label_net", locale, w.Net) + "  " + w.UnitPrice);
            w.Lines.Add(WeighEntry.Word("wgt_label_total", locale, w.Total));
            w.Lines.Add(WeighEntry.Word("wgt_label_packed", locale, Fmt.DateShown(w.Packed)));
            if (w.BestBefore > DateTime.MinValue)
            {
                w.BestBeforeText = WeighEntry.Word("wgt_label_best_before", locale,
                    Fmt.DateShown(w.BestBefore));
                w.Lines.Add(w.BestBeforeText);
            }
            return w;
        }

        /// <summary>The packet as a printable product record: the name carries the weight line,
        /// the barcode the packet's code, the price the packet's amount.</summary>
        public static Product AsPrintable(WeighLabel w)
        {
            return new Product { Id = w.Pid, Name = w.NameLine, Price = w.Amount, Barcode = w.Code };
        }
    }
}
