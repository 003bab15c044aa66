// Stand-in: part of a small replacement for the SolsaTec cloud API (not the real server).
// Sales, returns and voids: numbered, checked against their total, moving stock, customer
// balances and the shift.
using System.Text.Json.Nodes;
using static SolsaTec.Stubs.Cloud.W;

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
            long qty = L(l, "qty"), price = L(l, "price"), label = L(l, "label");
            long gross = label != 0 ? label : Div((decimal)qty * price, 1000m);
            sub += gross - L(l, "disc");
            items += qty;
        }
        var x = new Sums { Items = items, Net = sub - L(r, "discount") };
        long svc = L(r, "service_pct"), vat = L(r, "vat_pct");
        x.Service = svc <= 0 ? 0 : Div((decimal)x.Net * svc, 10000m);
        long basis = x.Net + x.Service;
        bool added = B(r, "vat_added");
        x.Vat = vat <= 0 ? 0 : added ? Div((decimal)basis * vat, 10000m) : Div((decimal)basis * vat, 10000m + vat);
        x.Total = x.Net + x.Service + (added ? x.Vat : 0);
        return x;
    }

    static long CashPart(string tender, JsonNode r, long total) =>
        tender == "SPLIT" ? L(r, "paid_cash") : tender == "CASH" ? total - L(r, "points_paid") : 0;
    static long CardPart(string tender, JsonNode r, long total) =>
        tender == "SPLIT" ? L(r, "paid_card") : tender == "CARD" ? total - L(r, "points_paid") : 0;

    JsonObject SaleByNoOrNumber(string key)
    {
        foreach (var s in _sales) if (S(s, "number") == key) return s;
        if (long.TryParse(key, out var no)) foreach (var s in _sales) if (L(s, "no") == no) return s;
        throw NotFound("receipt " + key);
    }

    public JsonObject SaleGet(string key) => (JsonObject)SaleByNoOrNumber(key).DeepClone();

    /// <summary>Stock moves by qty (thousandths) for each line's product; the deltas answered.</summary>
    JsonArray MoveStock(JsonNode lines, int sign)
    {
        var moved = new JsonArray();
        foreach (var l in lines is JsonArray a ? a : new JsonArray())
        {
            if (!_products.TryGetValue(S(l, "pid"), out var p) || B(p, "deleted")) continue;
            long delta = sign * Math.Abs(L(l, "qty"));
            if (delta == 0) continue;
            p["stock"] = L(p, "stock") + delta;
            Changed("product", S(p, "id"), p);
            moved.Add(new JsonObject { ["pid"] = S(p, "id"), ["delta"] = delta, ["after"] = L(p, "stock") });
        }
        return moved;
    }

    (long no, string number) Number(JsonNode body)
    {
        var number = S(body, "number");
        if (number.Length == 0) { var no = ++_saleNo; return (no, no.ToString(Inv)); }
        foreach (var s in _sales)
            if (S(s, "number") == number)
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
        if (S(body, "kind", "SALE") == "RETURN") return Return(body, d, userId);
        var lines = Arr(body, "lines");
        if (lines.Count == 0) throw new Refusal(400, "no_lines", "A sale needs lines", "البيع محتاج أصناف");
        var x = Work(body);
        // The till sends its own total; a receipt whose total does not add up is refused.
        if (Has(body, "total") && Math.Abs(L(body, "total") - x.Total) > lines.Count)
            throw new Refusal(422, "total_mismatch", "The total does not match the lines", "الإجمالي مش مطابق للأصناف",
                new JsonObject { ["sent"] = L(body, "total"), ["worked"] = x.Total });
        var tender = S(body, "tender", "CASH");
        JsonObject cust = null;
        var cid = S(body, "customer");
        if (cid.Length > 0) cust = Customer(cid);
        long owed = tender == "CREDIT" ? x.Total - L(body, "paid") : 0;
        if (tender == "CREDIT")
        {
            if (cust == null) throw new Refusal(409, "credit_needs_customer", "A credit sale needs a customer", "البيع بالأجل محتاج عميل");
            long limit = L(cust, "credit_limit", -1);
            if (limit >= 0 && L(cust, "balance") + owed > limit)
                throw new Refusal(409, "credit_limit", "This sale takes the customer past the credit limit", "البيع ده بيعدي حد الائتمان",
                    new JsonObject { ["limit"] = limit, ["balance"] = L(cust, "balance") });
        }
        var (no, number) = Number(body);
        var u = FindUser(userId);
        var r = (JsonObject)body.DeepClone();
        r["kind"] = "SALE"; r["total"] = x.Total; r["no"] = no; r["number"] = number; r["dev"] = d.Id; r["seq"] = ++_seq;
        if (!Has(r, "at")) r["at"] = Now();
        r["cashier_name"] = u == null ? "" : S(u, "name");
        if (cust != null) r["customer_name"] = S(cust, "name");
        long change = 0;
        if (tender == "CASH") change = Math.Max(0, L(body, "paid") - x.Total);
        else if (tender == "SPLIT") change = Math.Max(0, L(body, "paid_cash") + L(body, "paid_card") - x.Total);
        var stock = MoveStock(lines, -1);
        var res = new JsonObject();
        if (tender == "CREDIT")
        {
            Entry(cid, "CHARGE", owed, no, "sale #" + number, S(r, "at"), d);
            r["credit_after"] = Owe(cust, owed);
            res["credit_after"] = L(r, "credit_after");
        }
        var shift = ShiftFor(body, d);
        if (shift != null)
        {
            r["shift"] = S(shift, "id");
            Book(shift, "receipts", 1); Book(shift, "sales", x.Total); Book(shift, "vat", x.Vat); Book(shift, "service", x.Service);
            Book(shift, "items", x.Items); Book(shift, "discounts", Discounts(body));
            if (tender == "CREDIT") Book(shift, "credit_sales", x.Total);
            else { Book(shift, "cash_sales", CashPart(tender, body, x.Total)); Book(shift, "card_sales", CardPart(tender, body, x.Total)); }
            Expected(shift);
            Changed("shift", S(shift, "id"), shift);
        }
        _sales.Add(r);
        var ch = Changed("sale", number, r);
        res["no"] = no; res["number"] = number; res["kind"] = "SALE"; res["at"] = S(r, "at"); res["change_id"] = ch;
        res["total"] = x.Total; res["net"] = x.Net; res["vat"] = x.Vat; res["service"] = x.Service; res["change"] = change;
        res["receipt"] = r.DeepClone(); res["stock"] = stock;
        return res;
    }

    static long Discounts(JsonNode r)
    {
        long d = L(r, "discount");
        foreach (var l in Arr(r, "lines")) d += L(l, "disc");
        return d;
    }

    /// <summary>Quantities already returned against a sale, per product.</summary>
    Dictionary<string, long> Returned(long refNo, out long refunded)
    {
        var got = new Dictionary<string, long>();
        refunded = 0;
        foreach (var s in _sales)
        {
            if (S(s, "kind") != "RETURN" || L(s, "ref_no") != refNo) continue;
            refunded += L(s, "refund");
            foreach (var l in Arr(s, "lines")) got[S(l, "pid")] = got.GetValueOrDefault(S(l, "pid")) + Math.Abs(L(l, "qty"));
        }
        return got;
    }

    JsonObject Return(JsonNode body, Device d, string userId)
    {
        long refNo = L(body, "ref_no");
        JsonObject orig = null;
        foreach (var s in _sales) if (S(s, "kind") == "SALE" && (L(s, "no") == refNo && refNo > 0 || refNo <= 0 && S(s, "number") == S(body, "ref"))) orig = s;
        if (orig == null) throw NotFound("receipt " + (refNo > 0 ? refNo.ToString(Inv) : S(body, "ref")));
        if (B(orig, "voided")) throw new Refusal(409, "already_void", "That receipt was voided", "الإيصال ده اتلغى");
        var ask = new Dictionary<string, long>();
        foreach (var l in Arr(body, "lines"))
        {
            if (L(l, "qty") <= 0) throw new Refusal(400, "bad_qty", "A returned quantity must be above zero", "الكمية المرتجعة لازم تكون أكبر من صفر", new JsonObject { ["pid"] = S(l, "pid") });
            ask[S(l, "pid")] = ask.GetValueOrDefault(S(l, "pid")) + L(l, "qty");
        }
        if (ask.Count == 0) throw new Refusal(400, "no_lines", "A return needs lines", "المرتجع محتاج أصناف");
        var before = Returned(L(orig, "no"), out var refundedBefore);
        // Per product: quantity sold, and its worth after line and bill discount.
        var sold = new Dictionary<string, long>();
        var worth = new Dictionary<string, decimal>();
        var ox = Work(orig);
        long osub = ox.Net + L(orig, "discount");
        foreach (var l in Arr(orig, "lines"))
        {
            var pid = S(l, "pid");
            long gross = L(l, "label") != 0 ? L(l, "label") : Div((decimal)L(l, "qty") * L(l, "price"), 1000m);
            decimal lineNet = gross - L(l, "disc");
            if (osub != 0) lineNet -= L(orig, "discount") * lineNet / osub;
            sold[pid] = sold.GetValueOrDefault(pid) + Math.Abs(L(l, "qty"));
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
        long refund = all ? L(orig, "total", ox.Total) - refundedBefore : (ox.Net == 0 ? 0 : Div(ox.Total * retNet, ox.Net));
        long vat = ox.Net == 0 ? 0 : Div(ox.Vat * retNet, ox.Net);
        var tender = S(body, "tender", S(orig, "tender", "CASH"));
        var (no, number) = Number(body);
        var u = FindUser(userId);
        var lines = new JsonArray();
        foreach (var l in Arr(orig, "lines"))
            if (ask.TryGetValue(S(l, "pid"), out var q) && q > 0)
            {
                long take = Math.Min(q, Math.Abs(L(l, "qty")));
                ask[S(l, "pid")] = q - take;
                var nl = (JsonObject)l.DeepClone(); nl["qty"] = -take; nl.Remove("label");
                lines.Add(nl);
            }
        var r = new JsonObject
        {
            ["kind"] = "RETURN", ["no"] = no, ["number"] = number, ["ref_no"] = L(orig, "no"), ["ref_number"] = S(orig, "number"),
            ["at"] = S(body, "at", Now()), ["dev"] = d.Id, ["seq"] = ++_seq, ["tender"] = tender, ["lines"] = lines,
            ["total"] = -refund, ["refund"] = refund, ["vat_pct"] = L(orig, "vat_pct"), ["vat_added"] = B(orig, "vat_added"),
            ["customer"] = S(orig, "customer"), ["customer_name"] = S(orig, "customer_name"), ["cashier_name"] = u == null ? "" : S(u, "name"),
        };
        var stock = MoveStock(lines, +1);
        var res = new JsonObject();
        if (tender == "CREDIT" && _customers.TryGetValue(S(orig, "customer"), out var cust))
        {
            Entry(S(cust, "id"), "PAYMENT", refund, no, "return of #" + S(orig, "number"), S(r, "at"), d);
            r["credit_after"] = Owe(cust, -refund);
            res["credit_after"] = L(r, "credit_after");
        }
        var shift = ShiftFor(body, d);
        if (shift != null)
        {
            r["shift"] = S(shift, "id");
            Book(shift, "returns", 1); Book(shift, "refunds", refund); Book(shift, "sales", -refund); Book(shift, "vat", -vat);
            if (tender == "CREDIT") Book(shift, "credit_sales", -refund);
            else if (tender == "CARD") Book(shift, "card_sales", -refund);
            else Book(shift, "cash_sales", -refund);
            Expected(shift);
            Changed("shift", S(shift, "id"), shift);
        }
        _sales.Add(r);
        var ch = Changed("sale", number, r);
        res["no"] = no; res["number"] = number; res["kind"] = "RETURN"; res["at"] = S(r, "at"); res["change_id"] = ch;
        res["ref_no"] = L(orig, "no"); res["ref_number"] = S(orig, "number");
        res["total"] = -refund; res["refund"] = refund; res["vat"] = -vat; res["receipt"] = r.DeepClone(); res["stock"] = stock;
        return res;
    }

    public JsonObject Void(string key, JsonNode body, Device d)
    {
        var s = SaleByNoOrNumber(key);
        if (S(s, "kind") != "SALE") throw new Refusal(409, "not_sale", "Only a sale can be voided", "الإلغاء للبيع بس");
        if (B(s, "voided")) throw new Refusal(409, "already_void", "That receipt was already voided", "الإيصال ده اتلغى قبل كده");
        Returned(L(s, "no"), out var refunded);
        foreach (var r0 in _sales)
            if (S(r0, "kind") == "RETURN" && L(r0, "ref_no") == L(s, "no"))
                throw new Refusal(409, "has_returns", "That receipt has returns; it cannot be voided", "الإيصال ده عليه مرتجع");
        var x = Work(s);
        long total = L(s, "total", x.Total);
        s["voided"] = true; s["voided_at"] = S(body, "at", Now()); s["void_reason"] = S(body, "reason");
        var stock = MoveStock(Get(s, "lines"), +1);
        var res = new JsonObject();
        var tender = S(s, "tender", "CASH");
        if (tender == "CREDIT" && _customers.TryGetValue(S(s, "customer"), out var cust))
        {
            long owed = total - L(s, "paid");
            Entry(S(cust, "id"), "PAYMENT", owed, L(s, "no"), "void of #" + S(s, "number"), S(s, "voided_at"), d);
            res["credit_after"] = Owe(cust, -owed);
        }
        if (_shifts.TryGetValue(S(s, "shift"), out var shift))
        {
            Book(shift, "voids", 1); Book(shift, "sales", -total); Book(shift, "vat", -x.Vat); Book(shift, "service", -x.Service);
            Book(shift, "items", -x.Items);
            if (tender == "CREDIT") Book(shift, "credit_sales", -total);
            else { Book(shift, "cash_sales", -CashPart(tender, s, total)); Book(shift, "card_sales", -CardPart(tender, s, total)); }
            Expected(shift);
            Changed("shift", S(shift, "id"), shift);
        }
        var ch = Changed("sale", S(s, "number"), s);
        res["no"] = L(s, "no"); res["number"] = S(s, "number"); res["kind"] = "VOID"; res["voided_at"] = S(s, "voided_at");
        res["change_id"] = ch; res["total"] = total; res["receipt"] = s.DeepClone(); res["stock"] = stock;
        return res;
    }

    /// <summary>Receipts whose own date (the 'at' as the till wrote it) is from..to, by number, a page at a time.</summary>
    public JsonObject Sales(string from, string to, int limit, string cursor)
    {
        var hit = new List<JsonObject>();
        foreach (var s in _sales)
        {
            var day = S(s, "at").Length >= 10 ? S(s, "at").Substring(0, 10) : "";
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
            if (!S(s, "at").StartsWith(day)) continue;
            if (S(s, "kind") == "RETURN") { returns++; refunds += L(s, "refund"); sales -= L(s, "refund"); continue; }
            if (B(s, "voided")) { voids++; continue; }
            receipts++; sales += L(s, "total"); items += Work(s).Items;
        }
        return new JsonObject
        {
            ["date"] = day, ["receipts"] = receipts, ["sales"] = sales, ["returns"] = returns, ["refunds"] = refunds,
            ["voids"] = voids, ["items"] = items,
        };
    }
}
