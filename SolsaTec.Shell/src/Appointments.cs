/*
 * Defines the stored records for selling bookings: a sale request, cart lines, a cart with its
 * sale state, a booking callback with its receipts, and a walk-in order that was queued. Each
 * stored record pairs ToJson, which writes every field under a snake_case key, with a static
 * FromJson that reads the same keys back through JsonText. FromJson supplies a default for each
 * key it cannot find. The two methods must stay in step, or a field present in only one of them is
 * lost after a save and reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>A request to sell a booking: the appointment, its key and the language.</summary>
public sealed class BookingSaleAsk
{
    public string Apt = "", Key = "", Lang = "";
}

/// <summary>One line of a booking cart.</summary>
public sealed class AptLine
{
    public string Pid = "", Name = "";
    /// <summary>
    /// Qty starts at 1000, and FromJson also uses 1000 when "qty" is missing, so a new line and a
    /// stored line without a quantity agree.
    /// </summary>
    public long Price, Qty = 1000;
}

/// <summary>A booking cart and its state, stored as JSON.</summary>
public sealed class AptCart
{
    public string Apt = "", Key = "", Branch = "", Customer = "";
    public string Seller = "", SellerName = "", Deposit = "", InsToken = "", Callback = "", At = "";
    /// <summary>
    /// A new cart has Count 0, but FromJson gives 1 when "count" is missing, so a stored cart
    /// without the key reads back with Count 1.
    /// </summary>
    public int Index, Count;
    public long V;
    public long DepositAmount;
    public List<AptLine> Lines = new List<AptLine>();
    /// <summary>
    /// State starts as Open and is read back with Open as its default; it is a plain string, so a
    /// stored value other than Open or Sold is kept as it is.
    /// </summary>
    public string SaleKey = "", Local = "", Receipt = "", State = Open;
    public bool Queued;

    public const string Open = "open", Sold = "sold";
    public JsonObj ToJson()
    {
        var lines = new List<object>();
        foreach (var ln in Lines)
            lines.Add(JsonText.Obj().Set("pid", ln.Pid).Set("name", ln.Name).Set("price", ln.Price).Set("qty", ln.Qty));
        // The field order here is only for output; FromJson looks each field up by its key, so the
        // two lists need the same keys, not the same order.
        return JsonText.Obj().Set("apt", Apt).Set("key", Key).Set("branch", Branch).Set("customer", Customer)
            .Set("seller", Seller).Set("seller_name", SellerName).Set("deposit", Deposit).Set("ins_token", InsToken).Set("callback", Callback).Set("at", At)
            .Set("index", Index).Set("count", Count).Set("v", V).Set("deposit_amount", DepositAmount)
            .Set("lines", lines)
            .Set("sale_key", SaleKey).Set("local", Local).Set("receipt", Receipt).Set("state", State).Set("queued", Queued);
    }
    public static AptCart FromJson(object o)
    {
        var c = new AptCart
        {
            Apt = JsonText.Str(o, "apt"), Key = JsonText.Str(o, "key"), Branch = JsonText.Str(o, "branch"),
            Customer = JsonText.Str(o, "customer"), Seller = JsonText.Str(o, "seller"), SellerName = JsonText.Str(o, "seller_name"),
            Deposit = JsonText.Str(o, "deposit"), InsToken = JsonText.Str(o, "ins_token"), Callback = JsonText.Str(o, "callback"), At = JsonText.Str(o, "at"),
            Index = JsonText.Int(o, "index"), Count = JsonText.Int(o, "count", 1), V = JsonText.Long(o, "v"), DepositAmount = JsonText.Long(o, "deposit_amount"),
            SaleKey = JsonText.Str(o, "sale_key"), Local = JsonText.Str(o, "local"), Receipt = JsonText.Str(o, "receipt"),
            State = JsonText.Str(o, "state", Open),
            Queued = JsonText.Bool(o, "queued")
        };
        // Each element of "lines" becomes an AptLine, keeping the array order, and missing keys
        // take the same defaults a new AptLine has.
        foreach (object lo in JsonText.Arr(o, "lines"))
            c.Lines.Add(new AptLine { Pid = JsonText.Str(lo, "pid"), Name = JsonText.Str(lo, "name"), Price = JsonText.Long(lo, "price"), Qty = JsonText.Long(lo, "qty", 1000) });
        return c;
    }
}

/// <summary>A callback for a booking, with its state and the receipts it
/// carries, stored as JSON.</summary>
public sealed class AptCallback
{
    public string Apt = "", Path = "", Key = "", State = Waiting, Reason = "", At = "";
    public long V;
    public int Stale;
    public List<string> Receipts = new List<string>();
    public const string Waiting = "waiting", Done = "done", Refused = "refused";
    public JsonObj ToJson()
    {
        return JsonText.Obj().Set("apt", Apt).Set("path", Path).Set("key", Key).Set("state", State).Set("reason", Reason)
            .Set("at", At).Set("v", V).Set("stale", Stale).Set("receipts", new List<object>(Receipts.ToArray()));
    }
    public static AptCallback FromJson(object o)
    {
        var c = new AptCallback
        {
            Apt = JsonText.Str(o, "apt"), Path = JsonText.Str(o, "path"), Key = JsonText.Str(o, "key"),
            State = JsonText.Str(o, "state", Waiting), Reason = JsonText.Str(o, "reason"), At = JsonText.Str(o, "at"),
            V = JsonText.Long(o, "v"), Stale = JsonText.Int(o, "stale")
        };
        // Each receipt is turned into text with the invariant culture, so a number stored in the
        // array reads back as the same digits on any machine.
        foreach (object r in JsonText.Arr(o, "receipts"))
            c.Receipts.Add(Convert.ToString(r, CultureInfo.InvariantCulture));
        return c;
    }
}

/// <summary>A walk-in order queued while the till was unreachable: queued,
/// then done or flagged with a reason.</summary>
public sealed class AptWalkIn
{
    public string Key = "";
    /// <summary>
    /// Queued here is the string constant "queued" declared below, so every new walk-in starts in
    /// the queued state.
    /// </summary>
    public string State = Queued;
    public string Id = "", Number = "";
    public string Reason = "", What = "", Name = "", At = "";
    public const string Queued = "queued", Done = "done", Flagged = "flagged";
    public JsonObj ToJson()
    {
        return JsonText.Obj().Set("key", Key).Set("state", State).Set("id", Id).Set("number", Number)
            .Set("reason", Reason).Set("what", What).Set("name", Name).Set("at", At);
    }
    public static AptWalkIn FromJson(object o)
    {
        return new AptWalkIn
        {
            Key = JsonText.Str(o, "key"), State = JsonText.Str(o, "state", Queued), Id = JsonText.Str(o, "id"), Number = JsonText.Str(o, "number"),
            Reason = JsonText.Str(o, "reason"), What = JsonText.Str(o, "what"), Name = JsonText.Str(o, "name"), At = JsonText.Str(o, "at")
        };
    }
}
