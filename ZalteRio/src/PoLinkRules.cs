using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // The supplier-confirmation link, decided in one place and free of any shell, so every caller
    // gets the same answer about confirmed and changed prices.
    public static class PoLinkRules
    {
        public const string Confirm = "confirm";
        public const string Adjust = "adjust";
        public const string Decline = "decline";
        public static readonly string[] Kinds = new string[] { Confirm, Adjust, Decline };

        public const string Pending = "pending";
        public const string Accepted = "accepted";
        public const string Kept = "kept";
        public const string Seen = "seen";
        public static readonly string[] States = new string[] { Pending, Accepted, Kept, Seen };

        // Reason codes travel as codes, and the reader resolves its own catalog -- a code cannot be
        // ruled on by whichever translation happens to be near it.
        public static readonly string[] LineReasons = new string[]
            { "price_change", "short_stock", "out_of_stock", "pack_size", "discontinued", "other" };
        public static readonly string[] DeclineReasons = new string[]
            { "out_of_stock", "prices_changed", "cannot_deliver", "min_order", "other" };

        public const int MaxText = 300;
        public const int MaxName = 60;
        public const int MaxLines = 200;
        public const int DefaultDays = 60;

        public static bool KnownKind(string k) { return Array.IndexOf(Kinds, k ?? "") >= 0; }
        public static bool KnownState(string s) { return Array.IndexOf(States, s ?? "") >= 0; }
        public static bool KnownLineReason(string r) { return Array.IndexOf(LineReasons, r ?? "") >= 0; }
        public static bool KnownDeclineReason(string r) { return Array.IndexOf(DeclineReasons, r ?? "") >= 0; }
        public static bool IsOpen(string state) { return state == Pending; }

        // One place decides what a note may be: the sender's, every line note, and the decline
        // reason are all the same kind of untrusted text, cleaned the way a receipt request is.
        public static string Clean(string text, int max)
        {
            return ReceiptRequestRules.Clean(text, max);
        }

        // "<tenant>.<no>.<nonce>.<sig>". The number is in the clear and is only a pointer: changing
        // it makes the signature check fail, so it can never be lifted onto another order.
        public static string Token(string tenant, long no, string nonce, string sig)
        {
            // The number is written with the invariant culture so that the same order number
            // always produces the same token, whatever the machine's locale.
            return tenant + "." + no.ToString(CultureInfo.InvariantCulture) + "." + nonce + "." + sig;
        }

        // Prefixed and tenant-bound, so a valid signature here cannot be replayed as one covering
        // anything else.
        public static string Payload(string tenant, long no, string nonce)
        {
            return "po|" + tenant + "|" + no.ToString(CultureInfo.InvariantCulture) + "|" + nonce;
        }

        // Nothing negative, nothing with a sign in it: the number goes back into a path lookup and
        // a payload.
        public static bool TryParseToken(string token, out string tenant, out long no, out string nonce, out string sig)
        {
            tenant = ""; no = 0; nonce = ""; sig = "";
            string t = (token ?? "").Trim();
            // The length bounds are checked before splitting, so an oversized string is refused
            // without any further work on it.
            if (t.Length < 12 || t.Length > 160) return false;
            string[] parts = t.Split('.');
            if (parts.Length != 4) return false;
            if (!Plain(parts[0], 4, 32, false) || !Plain(parts[2], 8, 64, false) || !Plain(parts[3], 16, 64, true))
                return false;
            long n;
            string digits = parts[1];
            if (digits.Length == 0 || digits.Length > 10
                || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n <= 0)
                return false;
            tenant = parts[0]; nonce = parts[2]; sig = parts[3]; no = n;
            return true;
        }

        // Letters and digits only; a signature may also carry base64url's '-' and '_'.
        static bool Plain(string s, int min, int max, bool b64)
        {
            if (string.IsNullOrEmpty(s) || s.Length < min || s.Length > max) return false;
            foreach (char c in s)
            {
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                          || (b64 && (c == '-' || c == '_'));
                if (!ok) return false;
            }
            return true;
        }

        // The link the supplier is sent. hl rides the URL so the page opens in the language the
        // cashier ordered in.
        public static string Url(string appOrigin, string token, string locale)
        {
            string u = (appOrigin ?? "").TrimEnd('/') + "/po/" + token;
            // The locale is escaped because it is put straight into the query string.
            return string.IsNullOrEmpty(locale) ? u : u + "?hl=" + Uri.EscapeDataString(locale);
        }

        // What the reply changes. Only an "adjust" takes the supplier's lines and date into
        // account; "confirm" and "decline" leave the order as it stands.
        public static PoDiff Diff(PurchaseOrder po, string kind, IList<PoReplyLine> lines, DateTime expected)
        {
            bool adjust = kind == Adjust;
            PoDiff d = new PoDiff { Kind = kind ?? "", Expected = po.Expected,
                NewExpected = adjust && expected > DateTime.MinValue ? expected : po.Expected };
            Dictionary<string, PoReplyLine> by = new Dictionary<string, PoReplyLine>(StringComparer.Ordinal);
            if (adjust && lines != null)
                foreach (PoReplyLine l in lines)
                    if (l != null && !string.IsNullOrEmpty(l.Pid) && !by.ContainsKey(l.Pid)) by[l.Pid] = l;
            // Every order line, in order order, whether or not the supplier replied about it: a line
            // they said nothing about is still in the store's next receipt, at the same money.
            foreach (PoLine pl in po.Lines)
            {
                PoReplyLine r; by.TryGetValue(pl.ProductId, out r);
                PoDiffLine dl = new PoDiffLine { Pid = pl.ProductId };
                dl.Name = pl.ProductName ?? "";
                dl.Barcode = pl.Barcode ?? "";
                dl.Qty = pl.Qty;
                dl.Received = pl.Received;
                dl.Cost = pl.UnitCost;
                // A shrink below what is already delivered is ignored at apply time.
                dl.NewQty = r != null && r.Qty.HasValue ? Math.Max(0m, r.Qty.Value) : pl.Qty;
                // A negative number is clamped to zero here, but Check refuses it before any
                // apply.
                dl.NewCost = r != null && r.Cost.HasValue ? Math.Max(0m, r.Cost.Value) : pl.UnitCost;
                dl.Reason = r != null ? (r.Reason ?? "") : "";
                dl.Note = r != null ? (r.Note ?? "") : "";
                dl.QtyChanged = dl.NewQty != dl.Qty; dl.CostChanged = dl.NewCost != dl.Cost;
                // Against the cost BEING REPLACED: a change from the number the store put in is
                // what the store has to be able to refute. AwayFromZero so the printed percentage
                // reads the same way everywhere.
                dl.CostPct = dl.Cost > 0m && dl.CostChanged
                    ? Math.Round((dl.NewCost - dl.Cost) * 100m / dl.Cost, 1, MidpointRounding.AwayFromZero) : 0m;
                if (dl.QtyChanged || dl.CostChanged) d.Changed++;
                d.Total += dl.Qty * dl.Cost; d.NewTotal += dl.NewQty * dl.NewCost;
                d.Lines.Add(dl);
            }
            d.DateChanged = adjust && d.NewExpected.Date != d.Expected.Date;
            d.TotalPct = d.Total > 0m ? Math.Round((d.NewTotal - d.Total) * 100m / d.Total, 1, MidpointRounding.AwayFromZero) : 0m;
            return d;
        }

        // Malformed replies are refused whole, with a code naming what was wrong. A changed number
        // with no code for WHY is refused too: "something changed" is not a label.
        public static string Check(PurchaseOrder po, string kind, IList<PoReplyLine> lines,
            DateTime expected, string declineReason)
        {
            if (!KnownKind(kind)) return "kind";
            if (kind == Decline)
                return KnownDeclineReason(declineReason) ? "" : "reason";
            if (kind == Confirm) return "";
            // The line count is capped before the duplicate and number checks run over the lines.
            if (lines != null && lines.Count > MaxLines) return "lines";
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (lines != null)
                foreach (PoReplyLine l in lines)
                {
                    // Each line must name a product already on the order, so a reply cannot add
                    // products to it.
                    if (l == null || string.IsNullOrEmpty(l.Pid) || po.Line(l.Pid) == null) return "pid";
                    if (!seen.Add(l.Pid)) return "pid";
                    if ((l.Qty.HasValue && l.Qty.Value < 0) || (l.Cost.HasValue && l.Cost.Value < 0)) return "number";
                }
            PoDiff d = Diff(po, kind, lines, expected);
            // An adjust that changes nothing is refused, so a no-op cannot be recorded as a
            // supplier adjustment.
            if (d.Changed == 0 && !d.DateChanged) return "nothing";
            foreach (PoDiffLine l in d.Lines)
                if ((l.QtyChanged || l.CostChanged) && !KnownLineReason(l.Reason)) return "line_reason";
            return "";
        }

        // Applies a confirmed reply to the order, in place. Shrinking the ORDER below what was
        // delivered is ignored line by line. A reply that leaves nothing ordered and nothing
        // received cancels the order, and AllDone closes one the reply just completed.
        public static void ApplyTo(PurchaseOrder po, PoDiff d, DateTime now, string who)
        {
            foreach (PoDiffLine l in d.Lines)
            {
                PoLine pl = po.Line(l.Pid); if (pl == null) continue;
                // The quantity is never set below what has already been received.
                decimal want = Math.Max(pl.Received, l.NewQty);
                if (want != pl.Qty)
                {
                    pl.Qty = want;
                    // A pack count is only meaningful against the units it was taken as.
                    if (pl.Packs > 0)
                        pl.Packs = pl.UnitsPerPack > 0m && want % pl.UnitsPerPack == 0
                            ? (int)(want / pl.UnitsPerPack) : 0;
                }
                pl.UnitCost = l.NewCost;
            }
            if (d.NewExpected > DateTime.MinValue) po.Expected = d.NewExpected;
            bool any = false, owed = false;
            foreach (PoLine l in po.Lines) { if (l.Qty > 0) any = true; if (l.Received > 0) owed = true; }
            // An order that is empty and has nothing received is cancelled, and returning here
            // means it is never also closed.
            if (!any && !owed) { PurchaseOrders.Cancel(po, now, who); return; }
            if (PurchaseOrders.AllDone(po)) PurchaseOrders.Close(po, now, who);
        }

        // One line of text describing a reply, in the given locale.
        public static string Summary(string kind, int changed, decimal totalPct, bool dateChanged,
                                     string declineReason, string locale)
        {
            LocaleStrings s = L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale);
            if (kind == Confirm) return s.T("pol_sum_confirm");
            if (kind == Decline) return s.T("pol_sum_decline", ReasonText(declineReason, true, locale));
            string pct = totalPct == 0m ? ""
                : " (" + (totalPct > 0m ? "+" : "") + totalPct.ToString("0.#", CultureInfo.InvariantCulture) + "%)";
            string main = changed > 0 ? s.T("pol_sum_adjust", changed) + pct : "";
            if (dateChanged) main = main.Length > 0 ? main + " · " + s.T("pol_sum_date") : s.T("pol_sum_date");
            return main;
        }

        // A reason code's display text from the decline or the line table; an unknown code comes
        // back as itself.
        public static string ReasonText(string reason, bool decline, string locale)
        {
            bool known = decline ? KnownDeclineReason(reason) : KnownLineReason(reason);
            if (!known) return reason ?? "";
            // The table key is built from the code itself, which is why only known codes get this
            // far.
            return L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale).T((decline ? "pol_dr_" : "pol_lr_") + reason);
        }

        public static string SendPath(long no)
        {
            return "/v1/purchase-orders/" + no.ToString(CultureInfo.InvariantCulture) + "/link";
        }

        public static PurchaseOrder OrderFromJson(object it)
        {
            PurchaseOrder p = new PurchaseOrder();
            if (it == null) return p;
            // The number is read as a long and then narrowed to int.
            p.Id = JsonText.Str(it, "id"); p.No = (int)JsonText.Long(it, "no");
            p.Status = JsonText.Str(it, "status", "OPEN");
            p.SupplierId = JsonText.Str(it, "supplier"); p.SupplierName = JsonText.Str(it, "supplier_name");
            p.Note = JsonText.Str(it, "note"); p.Cashier = JsonText.Str(it, "by");
            DateTimeOffset t; if (Stamps.TryParseIso(JsonText.Str(it, "at"), out t)) p.Time = Stamps.Local(t);
            // An empty expected date becomes DateTime.MinValue, the same "no date" marker that
            // Diff and ApplyTo test for.
            string ex = JsonText.Str(it, "expected"); p.Expected = ex.Length > 0 ? Fmt.ParseDate(ex) : DateTime.MinValue;
            foreach (object o in JsonText.Arr(it, "lines"))
                p.Lines.Add(new PoLine {
                    ProductId = JsonText.Str(o, "pid"), ProductName = JsonText.Str(o, "name"),
                    Barcode = JsonText.Str(o, "barcode"), Qty = Money.FromThousandths(JsonText.Long(o, "qty")),
                    Received = Money.FromThousandths(JsonText.Long(o, "received")),
                    UnitCost = Money.FromPiastres(JsonText.Long(o, "unit_cost")),
                    Packs = (int)JsonText.Long(o, "packs"), UnitsPerPack = Money.FromThousandths(JsonText.Long(o, "units_per_pack"))
                });
            return p;
        }

        // The message body sent to the supplier with the link -- one formatter, so the same inputs
        // always give the same text.
        public static string Message(string shop, string number, string expectedDay, string url, string locale)
        {
            // When no locale is given this falls back to "en", while Summary falls back to the
            // app's current locale.
            LocaleStrings s = L.For(string.IsNullOrEmpty(locale) ? "en" : locale);
            string body = s.T("pol_msg_head", shop ?? "", number ?? "") + "\n";
            if (!string.IsNullOrEmpty(expectedDay)) body += s.T("pol_msg_expected", expectedDay) + "\n";
            return body + s.T("pol_msg_ask") + "\n" + url;
        }
    }

    // One line of a supplier's reply; a missing number means "unchanged".
    public sealed class PoReplyLine
    {
        /// <summary>
        /// A null Qty or Cost means "unchanged"; a value that equals the old one also counts as no
        /// change.
        /// </summary>
        public decimal? Qty;
        public decimal? Cost;
        public string Pid = "";
        public string Reason = "";
        public string Note = "";
    }

    public sealed class PoDiffLine
    {
        public decimal Qty;
        public decimal NewQty;
        public decimal Cost;
        public decimal NewCost;
        public decimal Received;
        public decimal CostPct;
        public bool QtyChanged;
        public bool CostChanged;
        public string Pid = "";
        public string Name = "";
        public string Barcode = "";
        public string Reason = "";
        public string Note = "";
    }

    public sealed class PoDiff
    {
        public int Changed;
        public decimal Total;
        public decimal NewTotal;
        public decimal TotalPct;
        public DateTime Expected;
        public DateTime NewExpected;
        public bool DateChanged;
        public string Kind = "";
        public List<PoDiffLine> Lines = new List<PoDiffLine>();
    }
}
