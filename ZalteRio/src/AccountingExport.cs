/*
 * Holds the settings for an accounting download and turns ledger "buckets" into account names and
 * codes. Load reads the settings from a key lookup, and ToSettings with OwnText writes them back,
 * with ParseOwn reading OwnText's format again. Default builds the built-in account for a bucket
 * under the chosen software. Resolve lays the owner's saved name or code over it, and Set stores
 * only what differs from Default. Buckets lists the keys one day can touch, ordered by
 * AccBucket.Rank. AccBucket defines the keys: plain words plus four prefixes whose tail carries a
 * category, a rate in hundredths or a spend type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// Outputs the owner's own approved ledger accounts, either one per bucket or
    /// sharing a bucket where the rows do not need to be split.
    public sealed class AccMap
    {
        /// The selected export target; "generic" uses the owner's own names.
        public string Software = "generic";
        /// The country in force for tax labels and bucket language.
        public string Country = "EG";
        /// The locale in force.
        public string Locale = "en";
        /// Rows selected by payment, category, or rate.
        public string SalesBy = "category";
        /// Whether discounts have their own ledger rows.
        public bool Discounts = true;
        /// Whether cost and stock movement are included.
        public bool Cost = true;
        /// Whether individual customer and supplier rows are used.
        public bool Parties;
        /// Whether the journal reference is numeric for Tally.
        public bool TallyJournal;
        /// Xero's required tax-code text.
        public string XeroTax = "Tax Exempt";
        /// Owner-edited account names and codes by bucket.
        public readonly Dictionary<string, AccAccount> Own = new Dictionary<string, AccAccount>(StringComparer.Ordinal);

        /// Sets the software, keeping the other settings and edited names.
        public AccMap With(string software)
        {
            // Builds a separate map that copies every setting except Own, passing the software
            // through AccSoftware.Normalize; the map it is called on is left unchanged.
            var m = new AccMap
            {
                Software = AccSoftware.Normalize(software),
                Country = Country,
                Locale = Locale,
                SalesBy = SalesBy,
                Discounts = Discounts,
                Cost = Cost,
                Parties = Parties,
                TallyJournal = TallyJournal,
                XeroTax = XeroTax
            };
            // Own is readonly, so it cannot be set in the initializer; its entries are copied into
            // the new map's own dictionary instead, so adding or removing keys on one map does not
            // touch the other.
            foreach (var kv in Own) m.Own[kv.Key] = kv.Value;
            return m;
        }

        /// Clears every edited name and code.
        public AccMap Defaults()
        {
            // Copies through With with the current software, so everything but the overrides
            // carries over, then empties only the copy's Own.
            var m = With(Software);
            m.Own.Clear();
            return m;
        }

        /// The layout options in force.
        public AccOptions Options(bool perReceipt) => new AccOptions
        {
            PerReceipt = perReceipt,
            SalesBy = SalesBy,
            Discounts = Discounts,
            Cost = Cost,
            Parties = Parties
        };

        /// Reads an account map from a settings source.
        public static AccMap Load(Func<string, string> get, string country, string locale)
        {
            var m = new AccMap();
            // A null or empty country falls back to "EG"; any other value is upper-cased
            // invariantly, so "eg" and "EG" are treated alike.
            m.Country = string.IsNullOrEmpty(country) ? "EG" : country.ToUpperInvariant();
            m.Locale = string.IsNullOrEmpty(locale) ? "en" : locale;
            m.Software = AccSoftware.Normalize(get(KeySoftware));

            // The match is ordinal and only trims, so only the exact texts "rate" and "single" are
            // kept; null, empty, "Rate" or any other text becomes "category".
            var by = (get(KeyBy) ?? "").Trim();
            m.SalesBy = by == AccOptions.ByRate || by == AccOptions.BySingle ? by : AccOptions.ByCategory;

            // A missing or blank value takes the fallback, but any other unrecognised text counts
            // as off, so "maybe" turns Discounts off even though its fallback is true.
            m.Discounts = On(get(KeyDiscounts), true);
            m.Cost = On(get(KeyCost), true);
            m.Parties = On(get(KeyParty), false);
            m.TallyJournal = On(get(KeyTallyJournal), false);
            // A blank tax text keeps the field's default rather than clearing it.
            var tax = (get(KeyXeroTax) ?? "").Trim();
            if (tax.Length > 0) m.XeroTax = tax;
            // m is new, so Own starts empty and holds exactly the pairs parsed from the saved map
            // text.
            ParseOwn(get(KeyMap), m.Own);

            return m;
        }
        static bool On(string v, bool fallback)
        {
            // Trims and lower-cases invariantly first, so " YES " counts as on.
            v = (v ?? "").Trim().ToLowerInvariant();
            if (v.Length == 0) return fallback;
            return v == "1" || v == "true" || v == "yes" || v == "on";
        }

        /// <summary>
        /// The same eight keys that ToSettings writes, in Load's reading order.
        /// </summary>
        public static readonly string[] SettingKeys =
        {
            KeySoftware, KeyBy, KeyDiscounts, KeyCost, KeyParty, KeyTallyJournal, KeyXeroTax,
            KeyMap
        };

        public const string KeySoftware = "acc_software";
        public const string KeyBy = "acc_by";
        public const string KeyDiscounts = "acc_discounts";
        public const string KeyCost = "acc_cost";
        public const string KeyParty = "acc_party";
        public const string KeyTallyJournal = "acc_tally_journal";
        public const string KeyXeroTax = "acc_xero_tax";
        public const string KeyMap = "acc_map";

        /// The account map as settings.
        public Dictionary<string, string> ToSettings() => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [KeySoftware] = Software,
            [KeyBy] = SalesBy,
            [KeyDiscounts] = Discounts ? "1" : "0",
            [KeyCost] = Cost ? "1" : "0",
            [KeyParty] = Parties ? "1" : "0",
            [KeyTallyJournal] = TallyJournal ? "1" : "0",
            [KeyXeroTax] = XeroTax ?? "",
            [KeyMap] = OwnText()
        };

        /// Owner-edited names and codes as `bucket=name|code` pairs, escaped and
        /// joined with `&`.
        public string OwnText()
        {
            // Sorting the keys ordinally makes the text depend only on the content, not on
            // dictionary order, so saving the same map twice gives identical text.
            var keys = new List<string>(Own.Keys);
            keys.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (var k in keys)
            {
                var a = Own[k];
                if (a == null) continue;
                // Null entries and entries with both parts blank write nothing, so they vanish
                // after a save and a reload.
                if (Fmt.IsBlank(a.Name) && Fmt.IsBlank(a.Code)) continue;
                if (sb.Length > 0) sb.Append('&');
                // EscapeDataString escapes '&', '=', '|' and ':', so none of them in a key, name
                // or code can break the layout; a name "A & B" with an empty code under
                // "sales:Tea" is written as "sales%3ATea=A%20%26%20B|".
                sb.Append(Uri.EscapeDataString(k)).Append('=')
                    .Append(Uri.EscapeDataString((a.Name ?? "").Trim())).Append('|')
                    .Append(Uri.EscapeDataString((a.Code ?? "").Trim()));
            }
            return sb.ToString();
        }

        /// Adds parsed pairs into a map.
        public static void ParseOwn(string text, Dictionary<string, AccAccount> into)
        {
            // Null text becomes one empty part, which the check below skips. A part with no '=',
            // or with nothing before it, is ignored. A later pair with the same key replaces an
            // earlier one.
            foreach (var part in (text ?? "").Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                try
                {
                    var k = Uri.UnescapeDataString(part.Substring(0, eq));
                    var raw = part.Substring(eq + 1);
                    // Only the first '|' separates name from code; with no bar the whole value is
                    // the name and the code is empty.
                    int bar = raw.IndexOf('|');
                    var name = Uri.UnescapeDataString(bar < 0 ? raw : raw.Substring(0, bar));
                    var code = bar < 0 ? "" : Uri.UnescapeDataString(raw.Substring(bar + 1));
                    if (k.Length == 0 || (name.Length == 0 && code.Length == 0)) continue;
                    into[k] = new AccAccount { Name = Clean(name), Code = Clean(code) };
                }
                catch (UriFormatException) { }
            }
        }

        /// Removes control characters and limits an account name or code to 100.
        public static string Clean(string s)
        {
            // Drops every character below a space, such as tab and newline, and the DEL character,
            // then trims again, because removing them can expose spaces; "  Rent\t " becomes
            // "Rent". The result is at most 100 characters.
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").Trim())
                if (c >= ' ' && c != 127) sb.Append(c);
            var t = sb.ToString().Trim();
            return t.Length > 100 ? t.Substring(0, 100) : t;
        }

        /// Stores an owner-edited account, dropping a name that matches the default.
        public void Set(string bucket, string name, string code)
        {
            // Compares against Default for the current software and locale, so a name or code
            // equal to the built-in one is stored blank and keeps following the default if the
            // software changes later.
            name = Clean(name);
            code = Clean(code);
            var d = Default(bucket);
            if (name == d.Name) name = "";
            if (code == d.Code) code = "";
            // When nothing differs from the default, the bucket's override is removed rather than
            // kept empty.
            if (name.Length == 0 && code.Length == 0) { Own.Remove(bucket); return; }
            Own[bucket] = new AccAccount { Name = name, Code = code };
        }

        /// The account used in the export, with the owner's change laid over the default.
        public AccAccount Resolve(string bucket)
        {
            // Starts from a new Default each call and replaces name and code separately; with Xero
            // and an override on "cash" that sets only the code "100", the result is "POS Cash
            // Drawer" with code "100".
            var d = Default(bucket);
            if (Own.TryGetValue(bucket, out var o) && o != null)
            {
                if (!Fmt.IsBlank(o.Name)) d.Name = o.Name;
                if (!Fmt.IsBlank(o.Code)) d.Code = o.Code;
            }
            return d;
        }

        /// The generic download's words, in the till's own language. Empty answers
        /// English, which is what the ledgers use for their own vocabulary.
        string W(string key, string english)
        {
            // Any software other than "generic" always gets the English word; for generic the
            // locale's text is used unless the lookup is null or empty.
            if (Software != "generic") return english;
            var t = L.GetIn(key, Locale);
            return string.IsNullOrEmpty(t) ? english : t;
        }

        /// A rate given in hundredths of a percent, as percent text.
        public static string RateText(long pctH) =>
            Money.FromPctHundredths(pctH).ToString("0.##", CultureInfo.InvariantCulture) + "%";

        /// The account a posting drives: the software's own vocabulary, or the
        /// owner's words for a till that uses neither ledger.
        public AccAccount Default(string bucket)
        {
            // The switch chooses by family, and within each case by software flags; codes are only
            // filled for Xero, so every other software gets an empty code.
            var a = new AccAccount { Type = AccType.Of(bucket) };
            var fam = AccBucket.Family(bucket);
            var tail = AccBucket.Tail(bucket);
            // Any other Software value, including "generic", matches none of the four flags and
            // ends each chain in W.
            bool tally = Software == "tally";
            bool zoho = Software == "zoho";
            bool qbo = Software == "qbo";
            bool xero = Software == "xero";
            switch (fam)
            {
                case AccBucket.Cash:
                    a.Name = tally ? "Cash" : zoho ? "Petty Cash" : qbo ? "Cash on hand"
                        : xero ? "POS Cash Drawer" : W("acc_def_cash", "Cash");
                    a.Code = xero ? "094" : ""; break;
                case AccBucket.Card:
                    a.Name = tally ? "Card Clearing" : zoho ? "Undeposited Funds"
                        : qbo ? "Undeposited Funds" : xero ? "Card Clearing"
                        : W("acc_def_card", "Card clearing");
                    a.Code = xero ? "095" : ""; break;
                case AccBucket.CardTerminal:
                    a.Name = tally || zoho || qbo || xero ? "Card Terminal Clearing"
                        : W("acc_def_card_terminal", "Card terminal clearing");
                    a.Code = xero ? "096" : ""; break;
                case AccBucket.CardQr:
                    a.Name = tally || zoho || qbo || xero ? "QR Payments Clearing"
                        : W("acc_def_card_qr", "QR payments clearing");
                    a.Code = xero ? "097" : ""; break;
                case AccBucket.Receivables:
                    // Party ledgers are used only when Parties is on and the software is neither
                    // Tally nor Xero; QBO then gets its own A/R name. Otherwise every credit sale
                    // goes to one pooled customers account.
                    a.Name = Parties && !tally && !xero
                        ? (qbo ? "Accounts Receivable (A/R)" : W("acc_def_receivable", "Accounts Receivable"))
                        : tally ? "POS Customers" : xero || zoho || qbo ? "POS Customers on Credit"
                        : W("acc_def_customers", "Customers on credit");
                    a.Code = xero ? "611" : ""; break;
                case AccBucket.Loyalty:
                    a.Name = W("acc_def_loyalty", "Loyalty Points Redeemed");
                    a.Code = xero ? "835" : ""; break;
                case AccBucket.Sales:
                    a.Name = tally ? "Sales" : W("acc_def_sales", "Sales");
                    a.Code = xero ? "200" : ""; break;
                case AccBucket.SalesCat:
                    // The bare bucket "sales:" has an empty tail and is named with the
                    // uncategorized word; otherwise the category's own text is looked up.
                    var cat = tail.Length == 0 ? W("acc_def_uncategorized", "Uncategorized") : CategoryName(tail);
                    a.Name = W("acc_def_sales", "Sales") + " - " + cat;
                    a.Code = xero ? "200" : ""; break;
                case AccBucket.SalesRate:
                    // TryParse leaves the rate at 0 when the tail is not a number, so
                    // "sales_rate:abc" is named like "sales_rate:0", the no-VAT sales account.
                    long rh; long.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out rh);
                    a.Name = rh == 0 ? W("acc_def_sales_novat", "Sales (no VAT)")
                        : W("acc_def_sales", "Sales") + " " + RateText(rh);
                    a.Code = xero ? "200" : ""; break;
                case AccBucket.Service:
                    a.Name = W("acc_def_service", "Service Charge Income");
                    a.Code = xero ? "260" : ""; break;
                case AccBucket.Vat:
                    // Tally names each rate separately, while Zoho, QBO and Xero give every rate
                    // the same name, so all VAT rows post to one account there.
                    long vh; long.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out vh);
                    a.Name = tally ? "Output VAT " + RateText(vh)
                        : zoho ? "VAT Payable"
                        : qbo ? "VAT Control"
                        : xero ? "VAT"
                        : W("acc_def_vat", "VAT Payable") + " " + RateText(vh);
                    a.Code = xero ? "820" : ""; break;
                case AccBucket.Discounts:
                    a.Name = qbo ? "Discounts given" : zoho ? "Discount"
                        : W("acc_def_discounts", "Sales Discounts");
                    a.Code = xero ? "201" : ""; break;
                case AccBucket.Returns:
                    a.Name = W("acc_def_returns", "Sales Returns");
                    a.Code = xero ? "202" : ""; break;
                case AccBucket.Rounding:
                    a.Name = tally ? "Round Off" : xero ? "Rounding" : W("acc_def_rounding", "Rounding");
                    a.Code = xero ? "860" : ""; break;
                case AccBucket.Cogs:
                    a.Name = W("acc_def_cogs", "Cost of Goods Sold");
                    a.Code = xero ? "310" : ""; break;
                case AccBucket.Inventory:
                    a.Name = tally ? "POS Stock" : zoho || qbo ? "Inventory Asset"
                        : xero ? "Inventory" : W("acc_def_inventory", "Inventory");
                    a.Code = xero ? "630" : ""; break;
                case AccBucket.Purchases:
                    a.Name = tally ? "Purchases" : zoho || qbo ? "Cost of Goods Sold"
                        : W("acc_def_purchases", "Purchases");
                    a.Code = xero ? "300" : ""; break;
                case AccBucket.Payables:
                    // Follows the same choice as Receivables: party ledgers only with Parties on
                    // and neither Tally nor Xero.
                    a.Name = Parties && !tally && !xero
                        ? (qbo ? "Accounts Payable (A/P)" : W("acc_def_payable", "Accounts Payable"))
                        : tally ? "POS Suppliers" : xero || zoho || qbo ? "POS Suppliers Payable"
                        : W("acc_def_suppliers", "Suppliers");
                    a.Code = xero ? "801" : ""; break;
                case AccBucket.Clearing:
                    a.Name = W("acc_def_clearing", "POS Payments Clearing");
                    a.Code = xero ? "850" : ""; break;
                case AccBucket.OverShort:
                    a.Name = W("acc_def_overshort", "Cash Over and Short");
                    a.Code = xero ? "429" : ""; break;
                case AccBucket.StaffAdvances:
                    a.Name = tally ? "Staff Advances" : W("stf_acc_advances", "Staff Advances");
                    a.Code = xero ? "620" : ""; break;
                case AccBucket.StaffPayable:
                    a.Name = tally ? "Staff Commission Payable" : W("stf_acc_payable", "Staff Commission Payable");
                    a.Code = xero ? "803" : ""; break;
                case AccBucket.Commission:
                    a.Name = W("stf_acc_commission", "Sales Commission");
                    a.Code = xero ? "477" : ""; break;
                case AccBucket.PayrollPayable:
                    a.Name = tally ? "Salaries Payable" : W("hr_acc_payroll_payable", "Salaries Payable");
                    a.Code = xero ? "804" : ""; break;
                case AccBucket.SiPayable:
                    a.Name = tally ? "Social Insurance Payable" : W("hr_acc_si_payable", "Social Insurance Payable");
                    a.Code = xero ? "805" : ""; break;
                case AccBucket.TaxPayable:
                    a.Name = tally ? "Salary Tax Payable" : W("hr_acc_tax_payable", "Salary Tax Payable");
                    a.Code = xero ? "825" : ""; break;
                case AccBucket.Expense:
                    // An unlisted type maps to an empty key, for which ExpenseEnglish returns
                    // null; so "exp:Cleaning" becomes "Expenses - Cleaning" with Xero code 429,
                    // while "exp:rent" becomes "Rent Expense" with code 469.
                    string key = ExpenseKey(tail);
                    string en = ExpenseEnglish(key);
                    if (en == null)
                    {
                        a.Name = W("acc_def_expense", "Expenses") + " - " + tail;
                        a.Code = xero ? "429" : "";
                        break;
                    }
                    a.Name = W("acc_def_exp_" + key, en);
                    a.Code = xero ? ExpenseXero(key) : "";
                    break;
                default:
                    // An unknown bucket is named after itself.
                    a.Name = bucket;
                    break;
            }
            return a;
        }
        string CategoryName(string cat)
        {
            // Generic exports look the category up in the till's locale, others in English; a
            // missing translation keeps the category's own text.
            var s = L.GetIn("cat_" + cat, Software == "generic" ? Locale : "en");
            return string.IsNullOrEmpty(s) ? cat : s;
        }

        // A spend category's ledger, by the words the person entered. The key is
        // the account's own ("salaries"), which is what an account saved before
        // carried; an old Arabic name still finds its account.
        public static string ExpenseKey(string type)
        {
            // Trims and lower-cases invariantly before matching, so "Rent " finds "rent"; each
            // listed Arabic spelling maps to the same key as its English one. Anything else
            // returns an empty key.
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "rent": case "إيجار": return "rent";
                case "salaries": case "مرتبات": return "salaries";
                case "employer_contributions": return "employer_contributions";
                case "كهرباء": case "electricity": return "electricity";
                case "مياه": case "water": return "water";
                case "internet": case "إنترنت / تليفون": return "internet";
                case "نقل / توصيل": case "transport": return "transport";
                case "packaging": return "packaging";
                case "صيانة": case "maintenance": return "maintenance";
                case "marketing": return "marketing";
                case "أخرى": case "other": return "other";
                default: return "";
            }
        }

        // The English ledger names for the known spend categories.
        static string ExpenseEnglish(string key)
        {
            // Null marks a key with no known English name, which sends Default to its generic
            // expense wording.
            switch (key)
            {
                case "rent": return "Rent Expense";
                case "salaries": return "Salaries and Wages";
                case "employer_contributions": return "Employer Contributions";
                case "electricity": return "Electricity";
                case "water": return "Water";
                case "internet": return "Telephone and Internet";
                case "transport": return "Transport and Delivery";
                case "packaging": return "Packaging";
                case "maintenance": return "Repairs and Maintenance";
                case "marketing": return "Advertising and Marketing";
                case "other": return "Other Expenses";
                default: return null;
            }
        }

        // The Xero account code for each default spend.
        static string ExpenseXero(string key)
        {
            // Keys without their own code here, such as "employer_contributions", "packaging" and
            // "other", share 429 with unknown expenses.
            switch (key)
            {
                case "rent": return "469";
                case "salaries": return "477";
                case "electricity": case "water": return "445";
                case "internet": return "489";
                case "transport": return "425";
                case "maintenance": return "473";
                case "marketing": return "400";
                default: return "429";
            }
        }

        // The rows one day can touch, in their order, each with its display name, so
        // the printed account matches the posted account.
        public List<string> Buckets(IEnumerable<string> categories, IEnumerable<long> rates,
            IEnumerable<string> expenseTypes)
        {
            // Same list with neither staff nor payroll rows.
            return Buckets(categories, rates, expenseTypes, false);
        }

        /// Rows that may be touched by one day's transactions.
        public List<string> Buckets(IEnumerable<string> categories, IEnumerable<long> rates,
            IEnumerable<string> expenseTypes, bool staff)
        {
            // Same list without the payroll rows.
            return Buckets(categories, rates, expenseTypes, staff, false);
        }

        public List<string> Buckets(IEnumerable<string> categories, IEnumerable<long> rates,
            IEnumerable<string> expenseTypes, bool staff, bool payroll)
        {
            // Staff and payroll rows are added first, then the fixed rows; the plain "sales" row
            // is kept only in single mode, because the other modes credit revenue to category or
            // rate rows.
            var set = new List<string>();
            if (staff) set.AddRange(AccBucket.Staff);
            if (payroll) set.AddRange(AccBucket.Payroll);
            foreach (var f in AccBucket.Fixed)
            {
                if (f == AccBucket.Sales && SalesBy != AccOptions.BySingle) continue;
                set.Add(f);
            }

            var q = new List<string>();
            // Category rows appear only in category mode, and rate rows only in rate mode, but
            // every positive rate adds its VAT row in any mode; rates {0, 1400} in rate mode give
            // "sales_rate:0", "sales_rate:1400" and "vat:1400".
            if (SalesBy == AccOptions.ByCategory && categories != null)
                foreach (var c in categories) q.Add(AccBucket.OfCategory(c));
            if (rates != null)
                foreach (var r in rates)
                {
                    if (SalesBy == AccOptions.ByRate) q.Add(AccBucket.OfRate(r));
                    if (r > 0) q.Add(AccBucket.OfVat(r));
                }
            if (expenseTypes != null)
                foreach (var t in expenseTypes) q.Add(AccBucket.OfExpense(t));

            // Names an account kept by hand, so editing it is never a dead end.
            foreach (var k in Own.Keys)
                if (AccBucket.Family(k) != k) q.Add(k);

            // Contains keeps the first occurrence of each key, so a key that appears twice is
            // listed once.
            foreach (var b in q)
                if (!set.Contains(b)) set.Add(b);

            // Orders by Rank, then by ordinal text, so the result is the same each time;
            // "vat:1400" comes before "vat:500" because '1' sorts before '5', and "sales:Tea"
            // before "sales_rate:0" because ':' sorts before '_'.
            set.Sort((a, b) =>
            {
                int rank = AccBucket.Rank(a).CompareTo(AccBucket.Rank(b));
                return rank != 0 ? rank : string.CompareOrdinal(a, b);
            });
            return set;
        }

        /// The row as this till speaks it, without the software's house words.
        public static string Label(string bucket, string locale)
        {
            // Ignores the software and uses only the given locale; each lookup falls back to L.Get
            // and finally to the key itself.
            var fam = AccBucket.Family(bucket);
            var tail = AccBucket.Tail(bucket);
            Func<string, string> t = k => L.GetIn(k, locale) ?? L.Get(k, false) ?? k;
            switch (fam)
            {
                // A category with no translation in the locale is shown by its own text.
                case AccBucket.SalesCat: return t("acc_b_sales") + " — " + (tail.Length == 0 ? t("acc_def_uncategorized") : (L.GetIn("cat_" + tail, locale) ?? tail));
                // A rate tail that is 0 or not a number shows the no-rate wording instead of a
                // percentage.
                case AccBucket.SalesRate: { long r; long.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); return t("acc_b_sales") + " — " + (r == 0 ? t("tax_rate_none") : RateText(r)); }
                case AccBucket.Vat: { long r; long.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); return t("acc_b_vat") + " " + RateText(r); }
                // An unlisted spend type is shown by its raw tail.
                case AccBucket.Expense: { var key = ExpenseKey(tail); return t("acc_b_expense") + " — " + (key.Length > 0 ? t("acc_def_exp_" + key) : tail); }
                case AccBucket.StaffAdvances:
                case AccBucket.StaffPayable:
                // Staff rows use their own key prefix, here and for payroll below; all other rows
                // use "acc_b_" plus the bucket key.
                case AccBucket.Commission: return t("stf_acc_b_" + bucket);
                case AccBucket.TaxPayable:
                case AccBucket.SiPayable:
                case AccBucket.PayrollPayable: return t("hr_acc_b_" + bucket);
                default: return t("acc_b_" + bucket);
            }
        }
    }

    /// The shared bucket words for the ledger accounts.
    public static class AccBucket
    {
        /// <summary>
        /// Keys ending in ':' are prefixes; a full key is the prefix followed by a category, a rate
        /// in hundredths or a spend type.
        /// </summary>
        public const string Sales = "sales";
        public const string SalesCat = "sales:";
        public const string SalesRate = "sales_rate:";
        public const string Service = "service";
        public const string Vat = "vat:";
        public const string Discounts = "discounts";
        public const string Returns = "returns";
        public const string Cash = "cash";
        public const string Card = "card";
        public const string CardTerminal = "card_terminal";
        public const string CardQr = "card_qr";
        public const string Receivables = "receivables";
        public const string Loyalty = "loyalty";
        public const string Rounding = "rounding";
        public const string Cogs = "cogs";
        public const string Inventory = "inventory";
        public const string Expense = "exp:";
        public const string Payables = "payables";
        public const string Purchases = "purchases";
        public const string Clearing = "clearing";
        public const string OverShort = "cash_over_short";
        public const string StaffAdvances = "staff_advances";
        public const string StaffPayable = "staff_payable";
        public const string Commission = "commission";
        public const string PayrollPayable = "payroll_payable";
        public const string SiPayable = "si_payable";
        public const string TaxPayable = "payroll_tax";
        /// <summary>
        /// These two are spend-type tails, matching ExpenseKey's keys, so "exp:salaries" names the
        /// salaries row.
        /// </summary>
        public const string ExpSalaries = "salaries";
        public const string ExpEmployer = "employer_contributions";

        /// The category row.
        public static string OfCategory(string cat) => SalesCat + cat;
        /// The rate sales.
        public static string OfRate(long pctH) =>
            SalesRate + pctH.ToString(CultureInfo.InvariantCulture);
        /// The tax liability.
        public static string OfVat(long pctH) =>
            Vat + pctH.ToString(CultureInfo.InvariantCulture);
        /// The spend row.
        public static string OfExpense(string type) => AccBucket.Expense + type;

        /// The row a name belongs to.
        public static string Family(string bucket)
        {
            // Returns the first prefix the key starts with; none of the four prefixes starts
            // another, so at most one can match. A plain key is returned unchanged.
            foreach (var f in new[] { SalesCat, SalesRate, Vat, AccBucket.Expense })
                if (bucket.StartsWith(f, StringComparison.Ordinal)) return f;
            return bucket;
        }

        // The row's own word, carried by a spend's own name, a category's own
        // spelling, or a rate's own hundredths.
        public static string Tail(string bucket)
        {
            var fam = Family(bucket);
            // Gives what follows the prefix, so "vat:1400" gives "1400"; a bare prefix such as
            // "sales:" and any plain key give an empty tail.
            return fam.Length < bucket.Length && fam != bucket ? bucket.Substring(fam.Length) : "";
        }

        // Rows keep money first, then the takings, the charges, the goods and
        // the suppliers, with revenue rows grouped together.
        public static int Rank(string bucket)
        {
            // Card, terminal and QR share one rank, as do the three sales families, so those rows
            // sit together; an unknown family ranks 24 and sorts last.
            switch (Family(bucket))
            {
                case Cash: return 1;
                case Card: case CardTerminal: case CardQr: return 2;
                case Receivables: return 3;
                case Loyalty: return 4;
                case Discounts: return 5;
                case Returns: return 6;
                case SalesRate: case Sales: case SalesCat: return 7;
                case Service: return 8;
                case Vat: return 9;
                case Rounding: return 10;
                case AccBucket.Expense: return 11;
                case Purchases: return 12;
                case Payables: return 13;
                case Clearing: return 14;
                case OverShort: return 15;
                case Cogs: return 16;
                case Inventory: return 17;
                case StaffAdvances: return 18;
                case StaffPayable: return 19;
                case Commission: return 20;
                case PayrollPayable: return 21;
                case SiPayable: return 22;
                case TaxPayable: return 23;
                default: return 24;
            }
        }
        /// The staff rows.
        public static readonly string[] Staff =
            { StaffAdvances, StaffPayable, Commission };

        /// The payroll rows.
        public static readonly string[] Payroll =
            { PayrollPayable, SiPayable, TaxPayable };

        /// The rows every journal that touches money or stock is careful about,
        /// whatever its products happen to be.
        public static readonly string[] Fixed =
            { Cash, Card, CardTerminal, CardQr, Receivables, Loyalty, Sales, Service, Discounts, Returns, Rounding,
              Cogs, Inventory, Purchases, Payables, Clearing, OverShort };
    }
}
