using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio {
    // ====================== Sale sync — shaping tickets for the upload ======================
    /// The mapping between a SALE RECORD and a history row on the server — all of it
    /// pure: records in, records out, no IO.
    public static class SyncHistory {
        /// <summary>How many months back the history reaches.</summary>
        public const int Months = 13;
        /// A sale's identity across stores: its source, its kind and its receipt number.
        public static string Key(string src, string kind, long no) {
            // "#" is the separator, so a src or kind that contains "#" could make two keys
            // collide.
            return src + "#" + kind + "#" +
                no.ToString(CultureInfo.InvariantCulture);
        }

        public static Dictionary<string, object> Of(Sale s, string src, string srcName,
                Func<string, string> gidOf) {
            return Of(s, src, srcName, gidOf, null);
        }
        /// <summary>`noStock` — which of these lines record NO stock movement; those are
        /// marked `ns`. Null = none.</summary>
        public static Dictionary<string, object> Of(Sale s, string src, string srcName,
                Func<string, string> gidOf, Func<string, bool> noStock) {
            var o = JsonText.Obj()
                .Set("src", src ?? "").Set("src_name", srcName ?? "")
                .Set("no", (long)s.ReceiptNo).Set("kind", s.Kind ?? "SALE");
            // THE STAMP'S TIME WHEN IT HAS ONE, s.Time IN THE LOCAL ZONE WHEN IT DOES NOT.
            DateTimeOffset at;
            // A stamp that is set and can be read gives the exact instant. Otherwise the local
            // wall-clock time is taken in this machine's zone, so an upload from another zone
            // gives a different instant.
            string atIso = s.Stamp != null && s.Stamp.IsSet && s.Stamp.TryAt(out at)
                ? Stamps.Iso(at) : Stamps.IsoAt(s.Time, TimeZoneInfo.Local);
            o.Set("at", atIso)
                .Set("ref_no", (long)s.RefNo).Set("tender", s.Tender ?? "CASH")
                .Set("total", Money.ToPiastres(s.Total))
                .Set("disc", Money.ToPiastres(s.Discount))
                .Set("paid", Money.ToPiastres(s.Paid))
                .Set("cash", Money.ToPiastres(s.PaidCash))
                .Set("card", Money.ToPiastres(s.PaidCard))
                .Set("vat_pct", Money.ToPctHundredths(s.VatPercent))
                .Set("vat_added", s.VatAdded)
                .Set("service_pct", Money.ToPctHundredths(s.ServicePercent))
                .Set("cashier", s.Cashier ?? "").Set("customer", s.CustomerName ?? "")
                .Set("tbl", s.Table ?? "").Set("level", s.PriceLevel ?? "");
            if (s.HasPoints)
                o.Set("points_earned", s.PointsEarned).Set("points_redeemed", s.PointsRedeemed)
                    .Set("points_paid", Money.ToPiastres(s.PointsPaid));
            // Optional blocks are left out when empty rather than sent empty. ToSale reads a
            // missing array as empty.
            if (s.Promos.Count > 0) o.Set("promos", Promotions.HitsJson(s.Promos, true));
            if (s.Pay.Count > 0) o.Set("pay", SalePayments.ToJson(s.Pay));
            if (s.Order != null) o.Set("dlv", s.Order.ToJson());
            CloudMap.WithSeller(o, s);
            var lines = new List<object>();
            foreach (var it in s.Lines) {
                // A null from gidOf falls back to the local id on the next line, so a line never
                // goes out without an id if it had one.
                string pid = gidOf == null ? it.ProductId : gidOf(it.ProductId);
                var li = JsonText.Obj()
                    .Set("pid", pid ?? it.ProductId ?? "").Set("name", it.Name ?? "")
                    .Set("cat", it.Category ?? "").Set("qty", Money.ToThousandths(it.Qty))
                    .Set("price", Money.ToPiastres(it.Price))
                    .Set("cost", Money.ToPiastres(it.Cost))
                    .Set("disc", Money.ToPiastres(it.Discount))
                    .Set("mods", it.Modifiers ?? "").Set("unit", it.Unit ?? "");
                if (!string.IsNullOrEmpty(it.Promo)) li.Set("promo", it.Promo);
                // noStock is asked with the local id, not the mapped one.
                if (noStock != null && noStock(it.ProductId)) li.Set("ns", true);
                lines.Add(li);
            }
            o["lines"] = lines;
            return o;
        }

        /// <summary>A pulled history row, back into a sale record.
        ///
        /// <para>`localOf` maps a line's product id from the other side onto this store's
        /// own. Returning "" (or null) leaves the line unlinked.</para>
        /// </summary>
        public static Sale ToSale(object h, Func<string, string> localOf) {
            var s = new Sale();
            // Stored as an int, so a "no" above int range wraps.
            s.ReceiptNo = (int)JsonText.Long(h, "no");
            s.Kind = JsonText.Str(h, "kind", "SALE");
            DateTimeOffset dt;
            // If "at" is missing or cannot be read, Time keeps the default of new Sale().
            if (Stamps.TryParseIso(JsonText.Str(h, "at"), out dt))
                s.Time = Stamps.Local(dt);
            s.RefNo = (int)JsonText.Long(h, "ref_no");
            s.Tender = JsonText.Str(h, "tender", "CASH");
            s.Discount = Money.FromPiastres(JsonText.Long(h, "disc"));
            s.Paid = Money.FromPiastres(JsonText.Long(h, "paid"));
            s.PaidCash = Money.FromPiastres(JsonText.Long(h, "cash"));
            s.PaidCard = Money.FromPiastres(JsonText.Long(h, "card"));
            s.VatPercent = Money.FromPctHundredths(JsonText.Long(h, "vat_pct"));
            s.VatAdded = JsonText.Bool(h, "vat_added");
            s.ServicePercent = Money.FromPctHundredths(JsonText.Long(h, "service_pct"));
            s.Cashier = JsonText.Str(h, "cashier");
            s.CustomerName = JsonText.Str(h, "customer");
            s.Table = JsonText.Str(h, "tbl");
            s.PriceLevel = JsonText.Str(h, "level");
            s.PointsEarned = JsonText.Long(h, "points_earned");
            s.PointsRedeemed = JsonText.Long(h, "points_redeemed");
            s.PointsPaid = Money.FromPiastres(JsonText.Long(h, "points_paid"));
            s.Promos = Promotions.HitsFromJson(JsonText.Arr(h, "promos"), true);
            s.Pay = SalePayments.FromJson(JsonText.Arr(h, "pay"));
            s.Order = OrderInfo.FromJson(JsonText.Get(h, "dlv"));
            SellerWire.Apply(s, JsonText.Get(h, "sp"));
            // Marks the record as pulled from sync rather than rung up on a till here.
            s.Till = "sync";
            foreach (var li in JsonText.Arr(h, "lines")) {
                var it = new SaleLine();
                string pid = JsonText.Str(li, "pid");
                // With a mapper, a null result becomes "". Without one, the other side's id is
                // kept as it is.
                it.ProductId = localOf != null ? localOf(pid) ?? "" : pid;
                it.Name = JsonText.Str(li, "name");
                it.Category = JsonText.Str(li, "cat");
                it.Qty = Money.FromThousandths(JsonText.Long(li, "qty"));
                it.Price = Money.FromPiastres(JsonText.Long(li, "price"));
                it.Cost = Money.FromPiastres(JsonText.Long(li, "cost"));
                it.Discount = Money.FromPiastres(JsonText.Long(li, "disc"));
                it.Modifiers = JsonText.Str(li, "mods");
                it.Unit = JsonText.Str(li, "unit");
                it.Promo = JsonText.Str(li, "promo");
                s.Lines.Add(it);
            }
            return s;
        }

        /// <summary>How much each product's stock moves for a pulled sale, one number per
        /// product. Lines without an id, and lines marked `ns`, are skipped.</summary>
        public static Dictionary<string, long> StockDeltas(object h) {
            var d = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var li in JsonText.Arr(h, "lines")) {
                string pid = JsonText.Str(li, "pid");
                if (pid.Length == 0) continue;

                if (JsonText.Bool(li, "ns")) continue;

                long qty = JsonText.Long(li, "qty");
                long cur; d.TryGetValue(pid, out cur);
                // Several lines for one product add together. Returns, if sent with a negative
                // qty, come out positive.
                d[pid] = cur - qty;   // sold POSITIVE in qty, so it comes out NEGATIVE
            }
            return d;
        }

        /// <summary>Drops — in place — the fields this side's caps do not permit,
        /// returning the reasons.</summary>
        public static List<string> Fit(Dictionary<string, object> h, SyncCaps caps) {
            var skipped = new List<string>();
            // The table name is blanked, not removed, so the row keeps a "tbl" key.
            if (!caps.Tables && JsonText.Str(h, "tbl").Length > 0) {
                h["tbl"] = ""; skipped.Add("skip_tables");
            }
            if (!caps.Loyalty
                    && (JsonText.Long(h, "points_earned") != 0
                        || JsonText.Long(h, "points_redeemed") != 0)) {
                // points_paid stays. Only the point counts are removed.
                h.Remove("points_earned"); h.Remove("points_redeemed");
                skipped.Add("skip_loyalty");
            }
            return skipped;
        }

        /// Whether a row is older than `Months`; a row whose time cannot be read is kept.
        public static bool TooOld(object h, DateTime now) {
            DateTimeOffset at;
            if (!Stamps.TryParseIso(JsonText.Str(h, "at"), out at)) return false;
            // Both sides are compared in UTC, so the local zone of now does not move the 13-month
            // cutoff.
            return at.UtcDateTime < now.ToUniversalTime().AddMonths(-Months);
        }
    }
}
