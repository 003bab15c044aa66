using System;
using System.Collections.Generic;

namespace ZalteRio
{
  // =====================================================================
  // The HR country pack: the country's leave entitlements, holidays,
  // weekend, document kinds and retention. One pack per country, read
  // from the embedded country data. Every figure in the defaults below
  // is seed data, not an authorised legal value.
  //
  // A country without an hr block gets the minimal default: annual, sick
  // and unpaid leave with a Friday weekend.
  // =====================================================================
  public sealed class HrPack
  {
    /// <summary>ISO code of the active pack's country.</summary>
    public string Country = "EG";

    /// <summary>Retention horizon for HR documents, in days.</summary>
    public int RetainDays = 1826;

    /// <summary>First working day of the week: 0=Sun..6=Sat.</summary>
    public int WeekStart = 6;

    public readonly List<DateRange> Ramadan = new List<DateRange>();
    /// <summary>Weekend day numbers (0=Sun..6=Sat).</summary>
    public readonly List<int> Weekend = new List<int>();
    public readonly List<LeaveType> Leave = new List<LeaveType>();
    /// <summary>Document kinds attachable to an employee.</summary>
    public readonly List<string> Docs = new List<string>();
    /// <summary>Document kinds requestable on a shop.</summary>
    public readonly List<string> ShopDocs = new List<string>();
    public readonly List<Holiday> Holidays = new List<Holiday>();

    /// <summary>The data's hr.wps flag (salary distribution).</summary>
    public bool Wps;

    /// <summary>The data's hr.gratuity flag.</summary>
    public bool Gratuity;

    // Packs are cached per country code.
    private static readonly Dictionary<string, HrPack> Cache = new Dictionary<string, HrPack>(StringComparer.Ordinal);
    /// <summary>
    /// Returns the cached pack for a country; repeated calls for the same code return the same
    /// instance, so callers share and must not mutate its lists. Unknown, null or blank codes
    /// resolve to the default country's pack.
    /// </summary>
    public static HrPack Of(string country)
    {
      string c = (country ?? "").Trim().ToUpperInvariant();
      // Normalising before the lookup makes " eg" and "EG" share one cache entry; an unknown code
      // falls back here, so the cache only holds known codes.
      if (CountryPacks.Get(c) == null) c = CountryPacks.Default.Code;
      // The lock makes concurrent first calls for a code load the pack once instead of racing on
      // the dictionary.
      lock (Cache)
      {
        HrPack p;
        if (Cache.TryGetValue(c, out p)) return p;
        p = Load(c);
        Cache[c] = p;
        return p;
      }
    }

    private static HrPack Load(string code)
    {
      HrPack p = new HrPack { Country = code };
      object hr = null;
      try
      {
        // A missing resource gives a null stream, and an unreadable or malformed file is caught
        // below; both end in the minimal default.
        using (System.IO.Stream s = typeof(HrPack).Assembly.GetManifestResourceStream("countries/" + code + ".json"))
          if (s != null)
            using (System.IO.StreamReader rd = new System.IO.StreamReader(s, System.Text.Encoding.UTF8))
              hr = JsonText.Get(JsonText.Parse(rd.ReadToEnd()), "hr");
      }
      catch (Exception) { hr = null; }
      if (hr == null)
      {
        // no hr block -> minimal default: annual + sick + unpaid.
        p.Leave.Add(new LeaveType { Code = "annual", Days = 21, Accrues = true });
        p.Leave.Add(new LeaveType { Code = "sick", Days = 0 });
        p.Leave.Add(new LeaveType { Code = "unpaid", Days = 0, Paid = "unpaid" });
        p.Weekend.Add(5);
        return p;
      }

      // --- Settings ---
      p.Wps = JsonText.Bool(hr, "wps");
      p.Gratuity = JsonText.Bool(hr, "gratuity");
      // Zero, negative or absent retain_days keeps the 1826-day default.
      int rt = JsonText.Int(hr, "retain_days", 0); if (rt > 0) p.RetainDays = rt;
      // Out-of-range week_start, e.g. 7 or the -1 sentinel, keeps the Saturday default of 6.
      int ws = JsonText.Int(hr, "week_start", -1); if (ws >= 0 && ws <= 6) p.WeekStart = ws;

      // --- Periods ---
      foreach (object o in JsonText.Arr(hr, "ramadan"))
      {
        DateRange r = DateRange.FromJson(o);
        if (r != null) p.Ramadan.Add(r);
      }
      foreach (object o in JsonText.Arr(hr, "weekend"))
        if (o is long) { long w = (long)o; if (w >= 0 && w <= 6) p.Weekend.Add((int)w); }

      // --- Leave types ---
      foreach (object o in JsonText.Arr(hr, "leave"))
      {
        LeaveType t = LeaveType.FromJson(o);
        if (t != null) p.Leave.Add(t);
      }

      // --- Document kinds (only the registered known kinds) ---
      foreach (object o in JsonText.Arr(hr, "docs"))
      {
        // Unregistered kinds are skipped, so a misspelt kind in the data vanishes without error.
        string d = Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        if (HrDocTypes.Known(d)) p.Docs.Add(d);
      }
      foreach (object o in JsonText.Arr(hr, "shop_docs"))
      {
        string d = Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        if (HrDocTypes.Known(d)) p.ShopDocs.Add(d);
      }

      // --- Holidays ---
      foreach (object o in JsonText.Arr(hr, "holidays"))
      {
        Holiday h = Holiday.FromJson(o);
        if (h != null) p.Holidays.Add(h);
      }
      return p;
    }
  }
}
