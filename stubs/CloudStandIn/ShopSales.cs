// Stand-in: part of a small replacement for the SolsaTec cloud API (not the real server).
// Sales, returns and voids: numbered, checked against their total, moving stock, customer
// balances and the shift.
using System.Text.Json.Nodes;
using static SolsaTec.Stubs.Cloud.Wire;

namespace SolsaTec.Stubs.Cloud;

public sealed partial class Shop
{
    sealed class Sums { public long Net, Service, Vat, Total, Items; }

    /// <summary>The receipt's money as Sale.cs works it out, in minor units.</summary>
    static Sums Work(JsonNode r)
    {
        long sub = 0, items = 0;
        foreach (var l in Arr(r, "lines"))
        {
            long qty = Long(l, "qty"), price = Long(l, "price"), label = Long(l, "label");
            long gross = label != 0 ? label : Div((decimal)qty * price, 1000m);
            sub += gross - Long(l, "disc");
            items += qty;
        }
        var x = new Sums { Items = items, Net = sub - Long(r, "discount") };
        long svc = Long(r, "service_pct"), vat = Long(r, "vat_pct");
        x.Service = svc <= 0 ? 0 : Div((decimal)x.Net * svc, 10000m);
        long basis = x.Net + x.Service;
        bool added = Bool(r, "vat_added");
        x.Vat = vat <= 0 ? 0 : added ? Div((decimal)basis * vat, 10000m) : Div((decimal)basis * vat, 10000m + vat);
        x.Total = x.Net + x.Service + (added ? x.Vat : 0);
        return x;
    }

    static long CashPart(string tender, JsonNode r, long total) =>
        tender == "SPLIT" ? Long(r, "paid_cash") : tender == "CASH" ? total - Long(r, "points_paid") : 0;
    static long CardPart(string tender, JsonNode r, long total) =>
        tender == "SPLIT" ? Long(r, "paid_card") : tender == "CARD" ? total - Long(r, "points_paid") : 0;

    JsonObject SaleByNoOrNumber(string key)
    {
        foreach (var s in _sales) if (Str(s, "number") == key) return s;
        if (long.TryParse(key, out var no)) foreach (var s in _sales) if (Long(s, "no") == no) return s;
        throw NotFound("receipt " + key);
    }

    public JsonObject SaleGet(string key) => (JsonObject)SaleByNoOrNumber(key).DeepClone();

    /// <summary>Stock moves by qty (thousandths) for each line's product; the deltas answered.</summary>
    JsonArray MoveStock(JsonNode lines, int sign)
    {
        var moved = new JsonArray();
        foreach (var l in lines is JsonArray a ? a : new JsonArray())
        {
            if (!_products.TryGetValue(Str(l, "pid"), out var p) || Bool(p, "deleted")) continue;
            long delta = sign * Math.Abs(Long(l, "qty"));
            if (delta == 0) continue;
            p["stock"] = Long(p, "stock") + delta;
            Changed("product", Str(p, "id"), p);
            moved.Add(new JsonObject { ["pid"] = Str(p, "id"), ["delta"] = delta, ["after"] = Long(p, "stock") });
        }
        return moved;
    }

    (long no, string number) Number(JsonNode body)
    {
        var number = Str(body, "number");
        if (number.Length == 0) { var no = ++_saleNo; return (no, no.ToString(Inv)); }
        foreach (var s in _sales)
            if (Str(s, "number") == number)
                throw new Refusal(409, "number_taken", "Receipt " + number + " is already stored", "رقم الإيصال ده متسجل قبل كده", new JsonObject { ["number"] = number });
        // A till series number T3-000017 is receipt 3000017, as ReceiptNumbers.ToInt gives it.
        int dash = number.LastIndexOf('-');
        long seq = long.TryParse(dash < 0 ? number : number.Substring(dash + 1), out var q) ? q : 0;
        string head = dash < 0 ? "" : number.Substring(0, dash);
        int i = head.Length; while (i > 0 && char.IsDigit(head[i - 1])) i--;
        long till = i < head.Length ? long.Parse(head.Substring(i), Inv) : 0;
        long n = till > 0 ? till * 1000000 + seq : seq;
        if (n <= 0) n = ++_saleNo;
        if (dash < 0) _saleNo = Math.Max(_saleNo, n);
        return (n, number);
    }

    public JsonObject Sell(JsonNode body, Device d, string userId)
    {
        if (Str(body, "kind", "SALE") == "RETURN") return Return(body, d, userId);
        var lines = Arr(body, "lines");
        if (lines.Count == 0) throw new Refusal(400, "no_lines", "A sale needs lines", "البيع محتاج أصناف");
        var x = Work(body);
        // The till sends its own total; a receipt whose total does not add up is refused.
        if (Has(body, "total") && Math.Abs(Long(body, "total") - x.Total) > lines.Count)
            throw new Refusal(422, "total_mismatch", "The total does not match the lines", "الإجمالي مش مطابق للأصناف",
                new JsonObject { ["sent"] = Long(body, "total"), ["worked"] = x.Total });
        var tender = Str(body, "tender", "CASH");
        JsonObject cust = null;
        var cid = Str(body, "customer");
        if (cid.Length > 0) cust = Customer(cid);
        long owed = tender == "CREDIT" ? x.Total - Long(body, "paid") : 0;
        if (tender == "CREDIT")
        {
            if (cust == null) throw new Refusal(409, "credit_needs_customer", "A credit sale needs a customer", "البيع بالأجل محتاج عميل");
            long limit = Long(cust, "credit_limit", -1);
            if (limit >= 0 && Long(cust, "balance") + owed > limit)
                throw new Refusal(409, "credit_limit", "This sale takes the customer past the credit limit", "البيع ده بيعدي حد الائتمان",
                    new JsonObject { ["limit"] = limit, ["balance"] = Long(cust, "balance") });
        }
        var (no, number) = Number(body);
        var u = FindUser(userId);
        var r = (JsonObject)body.DeepClone();
        r["kind"] = "SALE"; r["total"] = x.Total; r["no"] = no; r["number"] = number; r["dev"] = d.Id; r["seq"] = ++_seq;
        if (!Has(r, "at")) r["at"] = Now();
        r["cashier_name"] = u == null ? "" : Str(u, "name");
        if (cust != null) r["customer_name"] = Str(cust, "name");
        long change = 0;
        if (tender == "CASH") change = Math.Max(0, Long(body, "paid") - x.Total);
        else if (tender == "SPLIT") change = Math.Max(0, Long(body, "paid_cash") + Long(body, "paid_card") - x.Total);
        var stock = MoveStock(lines, -1);
        var res = new JsonObject();
        if (tender == "CREDIT")
        {
            Entry(cid, "CHARGE", owed, no, "sale #" + number, Str(r, "at"), d);
            r["credit_after"] = Owe(cust, owed);
            res["credit_after"] = Long(r, "credit_after");
        }
        var shift = ShiftFor(body, d);
        if (shift != null)
        {
            r["shift"] = Str(shift, "id");
            Book(shift, "receipts", 1); Book(shift, "sales", x.Total); Book(shift, "vat", x.Vat); Book(shift, "service", x.Service);
            Book(shift, "items", x.Items); Book(shift, "discounts", Discounts(body));
            if (tender == "CREDIT") Book(shift, "credit_sales", x.Total);
            else { Book(shift, "cash_sales", CashPart(tender, body, x.Total)); Book(shift, "card_sales", CardPart(tender, body, x.Total)); }
            Expected(shift);
            Changed("shift", Str(shift, "id"), shift);
        }
        _sales.Add(r);
        var ch = Changed("sale", number, r);
        res["no"] = no; res["number"] = number; res["kind"] = "SALE"; res["at"] = Str(r, "at"); res["change_id"] = ch;
        res["total"] = x.Total; res["net"] = x.Net; res["vat"] = x.Vat; res["service"] = x.Service; res["change"] = change;
        res["receipt"] = r.DeepClone(); res["stock"] = stock;
        return res;
    }

    static long Discounts(JsonNode r)
    {
        long d = Long(r, "discount");
        foreach (var l in Arr(r, "lines")) d += Long(l, "disc");
        return d;
    }

    /// <summary>Quantities already returned against a sale, per product.</summary>
    Dictionary<string, long> Returned(long refNo, out long refunded)
    {
        var got = new Dictionary<string, long>();
        refunded = 0;
        foreach (var s in _sales)
        {
            if (Str(s, "kind") != "RETURN" || Long(s, "ref_no") != refNo) continue;
            refunded += Long(s, "refund");
            foreach (var l in Arr(s, "lines")) got[Str(l, "pid")] = got.GetValueOrDefault(Str(l, "pid")) + Math.Abs(Long(l, "qty"));
        }
        return got;
    }

    JsonObject Return(JsonNode body, Device d, string userId)
    {
        long refNo = Long(body, "ref_no");
        JsonObject orig = null;
        foreach (var s in _sales) if (Str(s, "kind") == "SALE" && (Long(s, "no") == refNo && refNo > 0 || refNo <= 0 && Str(s, "number") == Str(body, "ref"))) orig = s;
        if (orig == null) throw NotFound("receipt " + (refNo > 0 ? refNo.ToString(Inv) : Str(body, "ref")));
        if (Bool(orig, "voided")) throw new Refusal(409, "already_void", "That receipt was voided", "الإيصال ده اتلغى");
        var ask = new Dictionary<string, long>();
        foreach (var l in Arr(body, "lines"))
        {
            if (Long(l, "qty") <= 0) throw new Refusal(400, "bad_qty", "A returned quantity must be above zero", "الكمية المرتجعة لازم تكون أكبر من صفر", new JsonObject { ["pid"] = Str(l, "pid") });
            ask[Str(l, "pid")] = ask.GetValueOrDefault(Str(l, "pid")) + Long(l, "qty");
        }
        if (ask.Count == 0) throw new Refusal(400, "no_lines", "A return needs lines", "المرتجع محتاج أصناف");
        var before = Returned(Long(orig, "no"), out var refundedBefore);
        // Per product: quantity sold, and its worth after line and bill discount.
        var sold = new Dictionary<string, long>();
        var worth = new Dictionary<string, decimal>();
        var ox = Work(orig);
        long osub = ox.Net + Long(orig, "discount");
        foreach (var l in Arr(orig, "lines"))
        {
            var pid = Str(l, "pid");
            long gross = Long(l, "label") != 0 ? Long(l, "label") : Div((decimal)Long(l, "qty") * Long(l, "price"), 1000m);
            decimal lineNet = gross - Long(l, "disc");
            if (osub != 0) lineNet -= Long(orig, "discount") * lineNet / osub;
            sold[pid] = sold.GetValueOrDefault(pid) + Math.Abs(Long(l, "qty"));
            worth[pid] = worth.GetValueOrDefault(pid) + lineNet;
        }
        decimal retNet = 0;
        bool all = true;
        foreach (var kv in ask)
        {
            long left = sold.GetValueOrDefault(kv.Key) - before.GetValueOrDefault(kv.Key);
            if (!sold.ContainsKey(kv.Key) || kv.Value > left)
                throw new Refusal(409, "return_exceeds", "More returned than is left on the receipt", "المرتجع أكتر من الباقي في الإيصال",
                    new JsonObject { ["pid"] = kv.Key, ["remaining"] = Math.Max(0, left) });
            retNet += worth[kv.Key] * kv.Value / sold[kv.Key];
        }
        foreach (var kv in sold) if (before.GetValueOrDefault(kv.Key) + ask.GetValueOrDefault(kv.Key) < kv.Value) all = false;
        long refund = all ? Long(orig, "total", ox.Total) - refundedBefore : (ox.Net == 0 ? 0 : Div(ox.Total * retNet, ox.Net));
        long vat = ox.Net == 0 ? 0 : Div(ox.Vat * retNet, ox.Net);
        var tender = Str(body, "tender", Str(orig, "tender", "CASH"));
        var (no, number) = Number(body);
        var u = FindUser(userId);
        var lines = new JsonArray();
        foreach (var l in Arr(orig, "lines"))
            if (ask.TryGetValue(Str(l, "pid"), out var q) && q > 0)
            {
                long take = Math.Min(q, Math.Abs(Long(l, "qty")));
                ask[Str(l, "pid")] = q - take;
                var nl = (JsonObject)l.DeepClone(); nl["qty"] = -take; nl.Remove("label");
                lines.Add(nl);
            }
        var r = new JsonObject
        {
            ["kind"] = "RETURN", ["no"] = no, ["number"] = number, ["ref_no"] = Long(orig, "no"), ["ref_number"] = Str(orig, "number"),
            ["at"] = Str(body, "at", Now()), ["dev"] = d.Id, ["seq"] = ++_seq, ["tender"] = tender, ["lines"] = lines,
            ["total"] = -refund, ["refund"] = refund, ["vat_pct"] = Long(orig, "vat_pct"), ["vat_added"] = Bool(orig, "vat_added"),
            ["customer"] = Str(orig, "customer"), ["customer_name"] = Str(orig, "customer_name"), ["cashier_name"] = u == null ? "" : Str(u, "name"),
        };
        var stock = MoveStock(lines, +1);
        var res = new JsonObject();
        if (tender == "CREDIT" && _customers.TryGetValue(Str(orig, "customer"), out var cust))
        {
            Entry(Str(cust, "id"), "PAYMENT", refund, no, "return of #" + Str(orig, "number"), Str(r, "at"), d);
            r["credit_after"] = Owe(cust, -refund);
            res["credit_after"] = Long(r, "credit_after");
        }
        var shift = ShiftFor(body, d);
        if (shift != null)
        {
            r["shift"] = Str(shift, "id");
            Book(shift, "returns", 1); Book(shift, "refunds", refund); Book(shift, "sales", -refund); Book(shift, "vat", -vat);
            if (tender == "CREDIT") Book(shift, "credit_sales", -refund);
            else if (tender == "CARD") Book(shift, "card_sales", -refund);
            else Book(shift, "cash_sales", -refund);
            Expected(shift);
            Changed("shift", Str(shift, "id"), shift);
        }
        _sales.Add(r);
        var ch = Changed("sale", number, r);
        res["no"] = no; res["number"] = number; res["kind"] = "RETURN"; res["at"] = Str(r, "at"); res["change_id"] = ch;
        res["ref_no"] = Long(orig, "no"); res["ref_number"] = Str(orig, "number");
        res["total"] = -refund; res["refund"] = refund; res["vat"] = -vat; res["receipt"] = r.DeepClone(); res["stock"] = stock;
        return res;
    }

    public JsonObject Void(string key, JsonNode body, Device d)
    {
        var s = SaleByNoOrNumber(key);
        if (Str(s, "kind") != "SALE") throw new Refusal(409, "not_sale", "Only a sale can be voided", "الإلغاء للبيع بس");
        if (Bool(s, "voided")) throw new Refusal(409, "already_void", "That receipt was already voided", "الإيصال ده اتلغى قبل كده");
        Returned(Long(s, "no"), out var refunded);
        foreach (var r0 in _sales)
            if (Str(r0, "kind") == "RETURN" && Long(r0, "ref_no") == Long(s, "no"))
                throw new Refusal(409, "has_returns", "That receipt has returns; it cannot be voided", "الإيصال ده عليه مرتجع");
        var x = Work(s);
        long total = Long(s, "total", x.Total);
        s["voided"] = true; s["voided_at"] = Str(body, "at", Now()); s["void_reason"] = Str(body, "reason");
        var stock = MoveStock(Get(s, "lines"), +1);
        var res = new JsonObject();
        var tender = Str(s, "tender", "CASH");
        if (tender == "CREDIT" && _customers.TryGetValue(Str(s, "customer"), out var cust))
        {
            long owed = total - Long(s, "paid");
            Entry(Str(cust, "id"), "PAYMENT", owed, Long(s, "no"), "void of #" + Str(s, "number"), Str(s, "voided_at"), d);
            res["credit_after"] = Owe(cust, -owed);
        }
        if (_shifts.TryGetValue(Str(s, "shift"), out var shift))
        {
            Book(shift, "voids", 1); Book(shift, "sales", -total); Book(shift, "vat", -x.Vat); Book(shift, "service", -x.Service);
            Book(shift, "items", -x.Items);
            if (tender == "CREDIT") Book(shift, "credit_sales", -total);
            else { Book(shift, "cash_sales", -CashPart(tender, s, total)); Book(shift, "card_sales", -CardPart(tender, s, total)); }
            Expected(shift);
            Changed("shift", Str(shift, "id"), shift);
        }
        var ch = Changed("sale", Str(s, "number"), s);
        res["no"] = Long(s, "no"); res["number"] = Str(s, "number"); res["kind"] = "VOID"; res["voided_at"] = Str(s, "voided_at");
        res["change_id"] = ch; res["total"] = total; res["receipt"] = s.DeepClone(); res["stock"] = stock;
        return res;
    }

    /// <summary>Receipts whose own date (the 'at' as the till wrote it) is from..to, by number, a page at a time.</summary>
    public JsonObject Sales(string from, string to, int limit, string cursor)
    {
        var hit = new List<JsonObject>();
        foreach (var s in _sales)
        {
            var day = Str(s, "at").Length >= 10 ? Str(s, "at").Substring(0, 10) : "";
            if (string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, to) <= 0) hit.Add(s);
        }
        int start = int.TryParse(cursor, out var c) ? c : 0;
        limit = Math.Max(1, Math.Min(200, limit));
        var items = new JsonArray();
        for (int i = start; i < hit.Count && i < start + limit; i++) items.Add(hit[i].DeepClone());
        var o = new JsonObject { ["items"] = items };
        if (start + limit < hit.Count) o["next"] = (start + limit).ToString(Inv);
        return o;
    }

    public JsonObject Dashboard(string day)
    {
        if (string.IsNullOrEmpty(day)) day = DateTime.Now.ToString("yyyy-MM-dd", Inv);
        long receipts = 0, sales = 0, returns = 0, refunds = 0, voids = 0, items = 0;
        foreach (var s in _sales)
        {
            if (!Str(s, "at").StartsWith(day)) continue;
            if (Str(s, "kind") == "RETURN") { returns++; refunds += Long(s, "refund"); sales -= Long(s, "refund"); continue; }
            if (Bool(s, "voided")) { voids++; continue; }
            receipts++; sales += Long(s, "total"); items += Work(s).Items;
        }
        return new JsonObject
        {
            ["date"] = day, ["receipts"] = receipts, ["sales"] = sales, ["returns"] = returns, ["refunds"] = refunds,
            ["voids"] = voids, ["items"] = items,
        };
    }
}
