/*
 * Data holders for a till sale. They cover the request (lines, payments, print settings and
 * optional job, booking and Ins parts), its result and the working state of a shared bill. The
 * request also carries a job part that writes itself out as JSON. JobSaleAsk.ToJson is the only
 * behaviour here; everything else is plain fields that callers fill and read.
 */
using ZalteRio;
using ZalteRio.Devices;
using System.Collections.Generic;

namespace SolsaTec.Shell;

public sealed class TillSaleLine
{
    /// <summary>
    /// The strings start empty rather than null, so callers can compare or concatenate them without
    /// null checks.
    /// </summary>
    public string Pid = "", Variant = "", Mods = "", Lot = "";
    public long Qty, Disc, DiscPct, Label;
    public List<string>? Picks;
}
public sealed class TillPrint
{
    public int Width, Copies;
    public string Mode = "", CodePage = "";
    /// <summary>
    /// Defaults to -2, not 0, so an instance that was never set differs from one set to table 0.
    /// </summary>
    public int CodePageTable = -2;
}
public sealed class TillSaleArgs
{
    // The bill
    public List<TillSaleLine> Lines = new();
    public long Paid, PaidCash, PaidCard, Discount, Points, HeldNo = 0;
    public TillApproval? TakenApproval = null;
    /// <summary>
    /// Tender defaults to "CASH", and the other strings start empty.
    /// </summary>
    public string Tender = "CASH", Customer = "", Table = "", PriceLevel = "", Approval = "";
    public Dictionary<string, string>? Words = null;
    public int PartNo = 0, PartOf = 0;
    public decimal PartsTotal = 0m;
    public JobSaleAsk? Job = null;
    public BookingSaleAsk? Booking = null;
    public InsAsk? Ins = null;
    public List<SalePayment>? Pay = null;
    public string SplitFrom = "";
    public string GuestName = "";
    public string Resumed = "";
    public string Lang = "";
    public string SaleKey = "";
    public string Seller = "", SellerName = "";
    public TillPrint Print = new();
    public OrderInfo? Order = null;
}

public sealed class TillSaleResult
{
    public long No, ChangeId;
    public Sale? Sale;
    public string Number = "", Provisional = "", Kind = "SALE", At = "";
    public bool Offline, Replay, Printed, Drawer;
    public bool HasCreditAfter;
    public Dictionary<string, object>? Receipt;
    public List<object> Stock = new();
    public decimal Total, Net, Vat, Service, Change, CreditAfter;
    public InsPlan InsPlan;
}

public sealed class TillShares
{
    public string Error = "";
    public string BadGuest = "";
    public TillHeld? Held;
    public Sale? Bill;
    public SharePlan? Plan;
    public bool Kept;
    public ShareResult? Result;
    /// <summary>
    /// Keys compare ordinally, so they are case-sensitive: "A" and "a" are separate entries.
    /// </summary>
    public Dictionary<string, long> Paid = new(StringComparer.Ordinal);
    public Dictionary<string, long>? Due;
}

public sealed class JobSaleAsk
{
    public string Id = "";
    /// <summary>
    /// Index and Qty are read pairwise by position in ToJson.
    /// </summary>
    public readonly List<int> Index = new();
    public readonly List<long> Qty = new();
    public readonly List<string> Pids = new();
    public readonly List<long> Prices = new();
    public long Deposit = 0;
    public JsonObj ToJson()
    {
        var lines = new List<object>();
        // Writes one "lines" entry per Index item, paired with the Qty item at the same position.
        // A Qty list shorter than Index throws, extra Qty items are ignored, and Pids and Prices
        // are not written.
        for (int j = 0; j < Index.Count; j++)
            lines.Add(JsonText.Obj().Set("i", Index[j]).Set("qty", Qty[j]));
        // The result has the shape {"id":…, "lines":[{"i":…, "qty":…}], "dep":…}.
        return JsonText.Obj().Set("id", Id).Set("lines", lines).Set("dep", Deposit);
    }
}
