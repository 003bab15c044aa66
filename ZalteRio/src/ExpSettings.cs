using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalteRio
{
    /// <summary>
    /// The company expense policy for a shop, read from JSON. Every value is bounded by Check().
    /// </summary>
    public sealed class ExpSettings
    {
        /// <summary>1 = one approver, 2 = manager then owner.</summary>
        public int Steps = 1;

        /// <summary>First approver: "manager" or "owner".</summary>
        public string First = "manager";

        /// <summary>Claims inside this many days are on time; older ones are flagged.</summary>
        public int CutoffDays = 60;

        /// <summary>Days an approval may stay pending.</summary>
        public int WaitDays = 3;

        /// <summary>Over this total the claim needs the owner — a step, not a cap.</summary>
        public long ClaimLimit;

        /// <summary>A receipt above this needs an attachment.</summary>
        public long ReceiptAbove;

        /// <summary>Per-category limit + VAT default. Empty = no category limits.</summary>
        public readonly Dictionary<string, ExpCategoryPolicy> Categories = new Dictionary<string, ExpCategoryPolicy>(StringComparer.Ordinal);

        /// <summary>Mileage reimbursement per km.</summary>
        public long MileageRate;

        /// <summary>Per-diem zones, amount per day.</summary>
        public readonly List<ExpPerDiemZone> PerDiem = new List<ExpPerDiemZone>();

        /// <summary>A UAE receipt below this may be simplified; above it the full one.</summary>
        public long SimplifiedBelow;

        /// <summary>Below this share of the float (basis points) the cash box is "low".</summary>
        public long LowBp = 2000;

        /// <summary>Account codes for the export ("" = none).</summary>
        public string PayAccount = "";
        public string CardAccount = "";
        public string BankAccount = "";

        /// <summary>Defaults per country.</summary>
        public static ExpSettings Defaults(string country)
        {
            // Only "AE" in any letter case picks the UAE defaults; every other country code, null
            // included, gets the EG values.
            var ae = string.Equals(country, "AE", StringComparison.OrdinalIgnoreCase);
            return new ExpSettings
            {
                ReceiptAbove = ae ? 2500 : 10000,   // AED 25 / EGP 100
                MileageRate = ae ? 50 : 300,
                SimplifiedBelow = ae ? 1000000 : 0, // off in EG
                PerDiem =
                {
                    new ExpPerDiemZone { Id = "local", Rate = ae ? 10000 : 15000 },
                    new ExpPerDiemZone { Id = "travel", Rate = ae ? 30000 : 50000 },
                }
            };
        }

        /// <summary>
        /// An unconfigured category, null included, gets a policy whose Limit is 0, so it never
        /// breaches a category limit, and whose VAT kind comes from ExpCategories.DefaultVat.
        /// </summary>
        public ExpCategoryPolicy Category(string cat)
        {
            return Categories.TryGetValue(cat ?? "", out var p) ? p : new ExpCategoryPolicy { Vat = ExpCategories.DefaultVat(cat) };
        }

        /// <summary>
        /// Returns null when no zone has this id; a null id matches only a zone whose Id is "".
        /// </summary>
        public ExpPerDiemZone Zone(string id)
        {
            return PerDiem.FirstOrDefault(z => z.Id == (id ?? ""));
        }

        /// <summary>
        /// Blank or unparsable JSON gives back the country defaults untouched. Nothing here calls
        /// Check(), so the caller has to validate the result.
        /// </summary>
        public static ExpSettings FromJson(string json, string country)
        {
            var s = Defaults(country);
            if (string.IsNullOrWhiteSpace(json))
                return s;
            object o;
            try
            {
                o = JsonText.Parse(json);
            }
            catch (Exception)
            {
                return s; // a mangled row falls back to the defaults
            }
            s.Steps = JsonText.Int(o, "steps", s.Steps);
            s.First = JsonText.Str(o, "first", s.First);
            s.ClaimLimit = JsonText.Long(o, "claim_limit", s.ClaimLimit);
            s.ReceiptAbove = JsonText.Long(o, "receipt_above", s.ReceiptAbove);
            s.CutoffDays = JsonText.Int(o, "cutoff_days", s.CutoffDays);
            s.WaitDays = JsonText.Int(o, "wait_days", s.WaitDays);
            s.MileageRate = JsonText.Long(o, "mileage_rate", s.MileageRate);
            s.SimplifiedBelow = JsonText.Long(o, "simplified_below", s.SimplifiedBelow);
            s.LowBp = JsonText.Long(o, "low_bp", s.LowBp);
            // Unlike the keys above, the account codes fall back to "" rather than the current
            // value, so a JSON row without them clears them.
            s.PayAccount = JsonText.Str(o, "pay_account", "");
            s.CardAccount = JsonText.Str(o, "card_account", "");
            s.BankAccount = JsonText.Str(o, "bank_account", "");
            var zones = JsonText.Arr(o, "per_diem");
            if (JsonText.Has(o, "per_diem"))
            {
                // A "per_diem" array in the JSON replaces the default zones completely; an empty
                // array leaves no zones at all.
                s.PerDiem.Clear();
                foreach (var z in zones)
                    s.PerDiem.Add(new ExpPerDiemZone
                    {
                        Id = JsonText.Str(z, "id"),
                        Name = JsonText.Str(z, "name"),
                        Rate = JsonText.Long(z, "rate")
                    });
            }
            var cats = JsonText.Obj(o, "cats");
            if (cats != null)
                foreach (var cname in cats.Keys)
                {
                    var c = cats[cname];
                    s.Categories[cname] = new ExpCategoryPolicy
                    {
                        Account = JsonText.Str(c, "account"),
                        Vat = JsonText.Str(c, "vat", ExpCategories.DefaultVat(cname)),
                        Limit = JsonText.Long(c, "limit"),
                    };
                }
            return s;
        }

        /// <summary>
        /// Writes every key that FromJson reads, under the same names, so a saved policy loads back
        /// with the same values.
        /// </summary>
        public JsonObj ToJson()
        {
            var zones = new List<object>();
            foreach (var z in PerDiem)
                zones.Add(JsonText.Obj().Set("id", z.Id).Set("name", z.Name).Set("rate", z.Rate));
            var cats = JsonText.Obj();
            foreach (var kv in Categories)
                cats.Set(kv.Key, JsonText.Obj().Set("account", kv.Value.Account)
                    .Set("vat", kv.Value.Vat).Set("limit", kv.Value.Limit));
            return JsonText.Obj()
                .Set("steps", Steps)
                .Set("first", First)
                .Set("claim_limit", ClaimLimit)
                .Set("receipt_above", ReceiptAbove)
                .Set("cutoff_days", CutoffDays)
                .Set("wait_days", WaitDays)
                .Set("mileage_rate", MileageRate)
                .Set("simplified_below", SimplifiedBelow)
                .Set("low_bp", LowBp)
                .Set("pay_account", PayAccount)
                .Set("card_account", CardAccount)
                .Set("bank_account", BankAccount)
                .Set("per_diem", zones)
                .Set("cats", cats);
        }

        /// <summary>"" = valid; otherwise the failing key.</summary>
        public string Check()
        {
            // The range checks run in field order, and the first failing key is the one returned.
            if (Steps < 1 || Steps > 2)
                return "steps";
            if (First != "manager" && First != "owner")
                return "first";
            // 100000000000 minor units is the upper bound shared by the claim limit, the receipt
            // threshold, the simplified threshold and the category limits.
            if (ClaimLimit < 0 || ClaimLimit > 100000000000)
                return "claim_limit";
            if (ReceiptAbove < 0 || ReceiptAbove > 100000000000)
                return "receipt_above";
            if (CutoffDays < 1 || CutoffDays > 3650)
                return "cutoff_days";
            if (WaitDays < 1 || WaitDays > 365)
                return "wait_days";
            if (MileageRate < 0 || MileageRate > 10000000)
                return "mileage_rate";
            if (SimplifiedBelow < 0 || SimplifiedBelow > 100000000000)
                return "simplified_below";
            // LowBp is in basis points, so 10000 means the whole float; the default of 2000 is
            // 20%.
            if (LowBp < 0 || LowBp > 10000)
                return "low_bp";
            if (PerDiem.Count > 12)
                return "per_diem";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var z in PerDiem)
                if (z.Id.Length == 0 || z.Id.Length > 24 || !seen.Add(z.Id)
                    || (z.Name ?? "").Length > 120 || z.Rate <= 0 || z.Rate > 100000000)
                    return "per_diem";
            foreach (var kv in Categories)
                if (!ExpCategories.Known(kv.Key) || !ExpVatKinds.Known(kv.Value.Vat)
                    || kv.Value.Limit < 0 || kv.Value.Limit > 100000000000 || (kv.Value.Account ?? "").Length > 64)
                    return "cats";
            foreach (var a in new[] { PayAccount, CardAccount, BankAccount })
                if ((a ?? "").Length > 64)
                    return "accounts";
            return "";
        }
    }

    /// <summary>One claim line.</summary>
    public sealed class ExpLine
    {
        public string Id = "";
        public string Kind = "receipt";
        public string Day = "";      // yyyy-MM-dd
        public string Merchant = "";
        public string Category = "other";
        /// <summary>
        /// Money is in minor units of the shop currency, so 2500 is AED 25.
        /// </summary>
        public long Gross;           // minor units, VAT included
        public long Vat;             // the VAT printed on it; 0 = none
        public string Trn = "";      // supplier tax number
        public bool TaxInvoice;
        /// <summary>
        /// 36.421 km is stored as 36421.
        /// </summary>
        public long Km;              // mileage, km × 1000
        public long Rate;            // mileage: rate/km. per_diem: daily
        public int Days;              // per diem
        public string Zone = "";
        public bool Card;            // paid by company card
        public string Note = "";
        /// <summary>
        /// Any non-empty value makes Check add a blocking "duplicate" breach.
        /// </summary>
        public string Dup = "";      // the id of the earlier line this repeats
        public int Files;            // attachments
    }

    /// <summary>A rule a claim breaks.</summary>
    public sealed class ExpBreach
    {
        public string Kind = "";     // no_receipt/duplicate/empty/no_amount block; cat_limit/old/claim_limit don't
        public string Line = "";
        public string Category = "";
        public long Amount;
        public long Limit;
        public int Days;
        public string Dup = "";
        /// <summary>
        /// Only these four kinds block a claim. Every other kind only sends the claim to the owner,
        /// through NeedsOwner.
        /// </summary>
        public bool Blocking => Kind == "no_receipt" || Kind == "duplicate"
                                || Kind == "empty" || Kind == "no_amount";
    }

    public sealed class ExpCheck
    {
        public readonly List<ExpBreach> Breaches = new List<ExpBreach>();
        public readonly List<string> Steps = new List<string>();  // approver order
        /// <summary>
        /// Any non-blocking breach, including an unrecognised kind, makes the owner an approver.
        /// </summary>
        public bool NeedsOwner => Breaches.Any(b => !b.Blocking); // a step up, never a rejection
        public bool Blocked => Breaches.Any(b => b.Blocking);
    }
}
