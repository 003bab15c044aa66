/*
 * Holds the owner-alert vocabulary and settings, and turns desktop records into alert events and
 * per-cashier day figures. OwnKeys names the alert kinds, modes and channels, and reads and writes
 * "hh:mm" times as minutes of the day. OwnSettings.From builds settings from a string map, filling
 * gaps with defaults and bringing numbers into range; ToMap writes them back under the same keys,
 * and Invalid checks one key and value before it is stored. OwnLocal.Events filters sales, shift
 * closes, stock edits and till events to a date range and passes each to OwnRules. Needs compares
 * one day's per-cashier figures from Days with the same cashiers' previous twenty-eight days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    // What the owner watches.
    public static class OwnKeys
    {
        public const string Plan = "owner_alerts";

        public const string Switch = "feat_own";

        public const string Telegram = "telegram";

        /// <summary>
        /// Every kind the settings accept. Known checks names against this list, the constructor
        /// switches all of them on, and ToMap writes events in this order. Constants below that are
        /// not listed here, such as AiPaused and the purchasing, warehouse, project, asset,
        /// subscription, queue, case and marketplace kinds, fail Known, so From drops them from
        /// own_ev.
        /// </summary>
        public static readonly string[] Kinds = new[]
        {
            "void", "refund", "discount", "discount_cap",
            "price_below", "held_delete", "line_deleted", "drawer_open",
            "shift_diff", "credit_sale", "stock_down", "outside_hours",
            "void_burst", "login_failed", "new_device", "till_offline",
            "expires_soon", "margin_squeezed", "slow_stock",
            "att_offline", "att_nobody_in", "att_selling_unclocked",
            "hr_ot_limit", "hr_labour_cost", "hr_request_waiting"
        };

        // Kinds watched but not recorded on this register;
        // none at present.
        public static readonly string[] NotRecorded = new string[0];

        public const string Void = "void";
        public const string Refund = "refund";
        public const string Discount = "discount";
        public const string DiscountCap = "discount_cap";
        public const string PriceBelow = "price_below";
        public const string HeldDelete = "held_delete";
        public const string ShiftDiff = "shift_diff";
        public const string CreditSale = "credit_sale";
        public const string StockDown = "stock_down";
        public const string OutsideHours = "outside_hours";
        public const string VoidBurst = "void_burst";
        public const string LoginFailed = "login_failed";
        public const string NewDevice = "new_device";
        public const string TillOffline = "till_offline";
        public const string ExpiresSoon = "expires_soon";
        public const string AttOffline = "att_offline";
        public const string AttNobodyIn = "att_nobody_in";
        public const string AttSellingUnclocked = "att_selling_unclocked";
        public const string HrOtLimit = "hr_ot_limit";
        public const string HrLabourCost = "hr_labour_cost";
        public const string HrRequestWaiting = "hr_request_waiting";
        public const string LineDeleted = "line_deleted";
        public const string DrawerOpen = "drawer_open";
        public const string AiPaused = "ai_paused";

        // What the desktop watches, from events it
        // already kept. The others need a register to
        // watch.
        public static readonly string[] DesktopKinds = new[]
        {
            "void", "refund", "discount", "discount_cap", "price_below",
            "line_deleted", "drawer_open",
            "shift_diff", "credit_sale", "stock_down",
            "outside_hours", "void_burst"
        };

        // Messages of the company's own.
        public const string FdHandoff = "fd_handoff";
        public const string PoReply = "po_reply";

        // What the company watches in its purchasing.
        public const string ProcApproval = "proc_approval";
        public const string ProcException = "proc_exception";
        public const string ProcLate = "proc_late";
        public const string MarginSqueezed = "margin_squeezed";

        public const string SlowStock = "slow_stock";

        // What the company watches in its warehouse.
        public const string WhLate = "wh_late";
        public const string WhIssue = "wh_issue";

        // What the company watches in its projects.
        public const string PrjLate = "prj_late";
        public const string PrjOver = "prj_over";
        public const string PrjUnbilled = "prj_unbilled";

        public const string PrjRetention = "prj_retention";

        // What the company watches of its own fixed assets.
        public const string FaWarranty = "fa_warranty";
        public const string FaRun = "fa_run";

        public const string FaCount = "fa_count";

        // What the company watches of its subscriptions.
        public const string SubPastDue = "sub_past_due";
        public const string SubChurn = "sub_churn";
        public const string SubUnscheduled = "sub_unscheduled";

        // What the company watches of its queues.
        public const string ExpWaiting = "exp_waiting";
        public const string ExpBoxLow = "exp_box_low";

        public const string ExpBreach = "exp_breach";

        // What the company watches of its customer cases.
        public const string CrmDone = "crm_done";
        public const string CrmQuiet = "crm_quiet";
        public const string CrmStuck = "crm_stuck";

        // What the company watches of its marketplace.
        public const string MktFeed = "mkt_feed";
        public const string MktWaiting = "mkt_waiting";
        public const string MktStock = "mkt_stock";

        public const string ModeSmart = "smart";
        public const string ModeNow = "now";
        public const string ModeHourly = "hourly";

        public const string ChApp = "app";
        public const string ChTelegram = "telegram";
        public const string ChEmail = "email";
        public const string ChWhatsApp = "whatsapp";

        /// <summary>
        /// Only these three channels are accepted by From and Invalid. ChWhatsApp is not listed, so
        /// a "whatsapp" entry is dropped on reading and rejected by Invalid.
        /// </summary>
        public static readonly string[] Channels = new[] { "app", "telegram", "email" };

        public static bool Known(string kind)
        {
            // Array.IndexOf compares with string equality, so the match is case-sensitive, and a
            // null kind finds nothing because no entry is null.
            return Array.IndexOf(Kinds, kind) >= 0;
        }

        // The severe kinds.
        private static readonly string[] SevereKinds = new[]
        {
            "discount_cap", "shift_diff", "void_burst",
            "login_failed", "new_device", "till_offline",
            "att_offline", "att_nobody_in", "att_selling_unclocked"
        };

        public static bool SevereKind(string kind)
        {
            // Same exact, case-sensitive lookup as Known, against the shorter SevereKinds list.
            return Array.IndexOf(SevereKinds, kind) >= 0;
        }

        // Minutes of the day from "hh:mm", such as
        // "21:30" or "9:05"; returns -1 on anything it
        // cannot read.
        public static int Minutes(string hhmm)
        {
            // A null input becomes empty, so it falls to the length check and returns -1, the
            // value every caller treats as unset.
            string v = (hhmm ?? "").Trim();
            if (v.Length < 3) return -1;
            // Exactly one colon is needed, so "21:30:00" gives three parts and returns -1.
            string[] p = v.Split(':');
            int h, m;
            // NumberStyles.None allows only digits, so signs, inner spaces and decimal points
            // fail. "9:05" gives h 9 and m 5; a leading zero as in "09" parses the same.
            if (p.Length != 2
                || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)
                || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out m))
                return -1;
            // "24:00" and "12:60" are out of range and return -1. Otherwise "21:30" gives 21 * 60
            // + 30 = 1290.
            if (h < 0 || h > 23 || m < 0 || m > 59) return -1;
            return h * 60 + m;
        }

        // True when the minute of the day falls inside
        // the window. The window may run across
        // midnight; a window with the same end twice is
        // no window.
        public static bool InRange(int minute, int from, int to)
        {
            // A negative bound means the time was never set or did not read, so an unset window
            // never contains any minute.
            if (from < 0 || to < 0 || from == to) return false;
            // The start is included and the end is not: from 540 (09:00) to 1020 (17:00), minute
            // 540 is inside and 1020 is outside.
            if (from < to) return minute >= from && minute < to;
            // Here from is after to, so the window wraps past midnight. With 1320 (22:00) to 360
            // (06:00), minute 1380 and minute 300 are inside, and 720 is not.
            return minute >= from || minute < to;
        }

        public static string Hhmm(int minutes)
        {
            // Unset times (-1) write as an empty string, which Minutes reads back as -1. 545
            // writes as "09:05", which reads back as 545.
            if (minutes < 0) return "";
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture)
                + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }

    // What the owner has set. A number that is missing
    // or does not read is left at its default, one out
    // of range is brought inside it; a time that does
    // not read is left unset.
    public sealed class OwnSettings
    {
        public const string KOn = "own_on";
        public const string KEvents = "own_ev";
        public const string KVoidMin = "own_void_min";
        public const string KRefundMin = "own_refund_min";
        public const string KDiscPct = "own_disc_pct";
        public const string KPricePct = "own_price_pct";
        public const string KShiftDiff = "own_shift_diff";
        public const string KCreditMax = "own_credit_max";
        public const string KStockMin = "own_stock_min";
        public const string KOpen = "own_open";
        public const string KClose = "own_close";
        public const string KBurstN = "own_burst_n";
        public const string KBurstMin = "own_burst_min";
        public const string KLoginN = "own_login_n";
        public const string KOfflineMin = "own_offline_min";
        public const string KQuietFrom = "own_quiet_from";
        public const string KQuietTo = "own_quiet_to";
        public const string KMode = "own_mode";
        public const string KCapHour = "own_cap_hour";
        public const string KChannels = "own_ch";
        public const string KManagers = "own_mgr";
        public const string KDaily = "own_daily";
        public const string KAsk = "own_ask";
        public const string KRemoveMin = "own_rm_min";
        public const string KRemoveN = "own_rm_n";
        public const string KWeek = "own_week";

        /// <summary>
        /// All twenty-six keys declared above. ToMap writes each of them, and Invalid has a case
        /// for each of them.
        /// </summary>
        public static readonly string[] AllKeys = new[]
        {
            KOn, KEvents, KVoidMin, KRefundMin, KDiscPct, KPricePct,
            KShiftDiff, KCreditMax, KStockMin, KOpen, KClose,
            KBurstN, KBurstMin, KLoginN, KOfflineMin,
            KQuietFrom, KQuietTo, KMode, KCapHour, KChannels,
            KManagers, KDaily, KAsk, KRemoveMin, KRemoveN, KWeek
        };

        public bool On;
        public readonly HashSet<string> Events = new HashSet<string>(StringComparer.Ordinal);
        public long VoidMin;
        public long RefundMin;
        /// <summary>
        /// These initial values are the defaults. From keeps a default when the key is missing or
        /// does not parse as a whole number.
        /// </summary>
        public int DiscPct = 20;
        public int PricePct;
        public long ShiftDiff = 5000;
        public long CreditMax = 100000;
        public long StockMin = 1000;
        /// <summary>
        /// -1 means no opening or closing time; HasHours needs both to be set.
        /// </summary>
        public int Open = -1;
        public int Close = -1;
        public int BurstN = 3;
        public int BurstMinutes = 30;
        public int LoginN = 3;
        public int OfflineMinutes = 30;
        /// <summary>
        /// -1 leaves the quiet window unset, and then QuietAt is false for every minute.
        /// </summary>
        public int QuietFrom = -1;
        public int QuietTo = -1;
        public long RemoveMin = 5000;
        public int RemoveN = 3;
        public string Mode = OwnKeys.ModeSmart;
        public int CapHour = 10;
        /// <summary>
        /// The app channel is present from the start, and From adds it again after reading the
        /// channel list.
        /// </summary>
        public readonly HashSet<string> Channels = new HashSet<string>(StringComparer.Ordinal) { "app" };
        public bool Managers;
        public bool Daily = true;
        public bool Ask;
        public bool Week;

        /// <summary>
        /// With every kind switched on, a map that has no own_ev key watches everything. From
        /// clears this set only when own_ev is present.
        /// </summary>
        public OwnSettings()
        {
            foreach (string k in OwnKeys.Kinds) Events.Add(k);
        }

        public bool Wants(string kind)
        {
            // The master switch must be on too. A settings object left with On false wants no
            // kind, even with every kind in Events.
            return On && Events.Contains(kind);
        }

        public bool HasHours
        {
            // Open equal to Close counts as having no hours, to match InRange, which gives an
            // empty window when both ends are the same.
            get { return Open >= 0 && Close >= 0 && Open != Close; }
        }

        public bool OpenAt(int minute)
        {
            // With no hours set, every minute counts as open. Otherwise a close earlier than the
            // open wraps past midnight, for example 18:00 to 02:00.
            return !HasHours || OwnKeys.InRange(minute, Open, Close);
        }

        public bool QuietAt(int minute)
        {
            // Unlike OpenAt, an unset quiet window gives false, meaning never quiet.
            return OwnKeys.InRange(minute, QuietFrom, QuietTo);
        }

        public static OwnSettings From(IDictionary<string, string> kv)
        {
            OwnSettings s = new OwnSettings();
            // A null map gives the defaults unchanged, including On false.
            if (kv == null) return s;
            Func<string, string> get = delegate(string k)
            {
                string v;
                // Values are trimmed. A missing key or a null value reads as null, which the
                // checks below treat as not set.
                return kv.TryGetValue(k, out v) && v != null ? v.Trim() : null;
            };
            // Only an exact "1" switches alerts on; a missing key, "true" or "yes" all leave it
            // off.
            s.On = get(KOn) == "1";
            string ev = get(KEvents);
            // A present but empty own_ev clears every kind. Split gives one empty entry, and it
            // fails Known.
            if (ev != null)
            {
                s.Events.Clear();
                foreach (string k in ev.Split(','))
                {
                    string t = k.Trim();
                    // Unknown names are dropped rather than rejected, so "void, bogus" keeps only
                    // void.
                    if (OwnKeys.Known(t)) s.Events.Add(t);
                }
            }
            // Long clamps instead of rejecting. "-5" becomes 0, while "abc" and a missing value
            // keep the current default.
            s.VoidMin = Long(get(KVoidMin), s.VoidMin, 0, 100000000000);
            s.RefundMin = Long(get(KRefundMin), s.RefundMin, 0, 100000000000);
            s.ShiftDiff = Long(get(KShiftDiff), s.ShiftDiff, 0, 100000000000);
            s.CreditMax = Long(get(KCreditMax), s.CreditMax, 0, 100000000000);
            s.StockMin = Long(get(KStockMin), s.StockMin, 0, 1000000000);
            // The casts to int cannot overflow, because each upper bound is at most 1440.
            s.DiscPct = (int)Long(get(KDiscPct), s.DiscPct, 0, 100);
            s.PricePct = (int)Long(get(KPricePct), s.PricePct, 0, 100);
            // Times take no default. A missing or unreadable value sets -1, which is unset.
            s.Open = OwnKeys.Minutes(get(KOpen));
            s.Close = OwnKeys.Minutes(get(KClose));
            // A burst needs at least two voids: a stored "1" becomes 2.
            s.BurstN = (int)Long(get(KBurstN), s.BurstN, 2, 100);
            s.BurstMinutes = (int)Long(get(KBurstMin), s.BurstMinutes, 1, 1440);
            s.LoginN = (int)Long(get(KLoginN), s.LoginN, 1, 200);
            s.OfflineMinutes = (int)Long(get(KOfflineMin), s.OfflineMinutes, 5, 1440);
            s.QuietFrom = OwnKeys.Minutes(get(KQuietFrom));
            s.QuietTo = OwnKeys.Minutes(get(KQuietTo));
            string mode = get(KMode);
            // Any other mode, including an empty one, leaves the default smart.
            if (mode == OwnKeys.ModeNow || mode == OwnKeys.ModeHourly || mode == OwnKeys.ModeSmart) s.Mode = mode;
            s.CapHour = (int)Long(get(KCapHour), s.CapHour, 1, 200);
            string ch = get(KChannels);
            if (ch != null)
            {
                // As with events, a present list replaces the default. Unknown channels are
                // dropped, and the app is put back just below.
                s.Channels.Clear();
                foreach (string c in ch.Split(','))
                {
                    string t = c.Trim();
                    if (Array.IndexOf(OwnKeys.Channels, t) >= 0) s.Channels.Add(t);
                }
            }
            // The app is always a channel.
            s.Channels.Add(OwnKeys.ChApp);
            s.Managers = get(KManagers) == "1";
            // Daily is the one flag that defaults to on. Only an exact "0" turns it off.
            s.Daily = get(KDaily) != "0";
            s.Ask = get(KAsk) == "1";
            s.RemoveMin = Long(get(KRemoveMin), s.RemoveMin, 0, 100000000000);
            s.RemoveN = (int)Long(get(KRemoveN), s.RemoveN, 0, 100);
            s.Week = get(KWeek) == "1";
            // The removal pair is new: a register written
            // before it would otherwise be told the two
            // stopped. Only when neither has ever been set.
            if (ev != null && get(KRemoveN) == null && get(KRemoveMin) == null)
            {
                s.Events.Add(OwnKeys.LineDeleted);
                s.Events.Add(OwnKeys.DrawerOpen);
            }
            return s;
        }

        // The values written back, in the same place
        // the register reads them.
        public Dictionary<string, string> ToMap()
        {
            List<string> evs = new List<string>();
            // Both lists are written in the order of the fixed arrays, not the unordered set
            // order, so the same settings always produce the same strings. Names outside those
            // arrays are left out.
            foreach (string k in OwnKeys.Kinds) if (Events.Contains(k)) evs.Add(k);
            List<string> ch = new List<string>();
            foreach (string c in OwnKeys.Channels) if (Channels.Contains(c)) ch.Add(c);
            // Numbers are written with the invariant culture so that Long, which also parses
            // invariantly, reads them back unchanged.
            Func<long, string> ns = delegate(long v)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            };
            return new Dictionary<string, string>
            {
                { KOn, On ? "1" : "0" },
                { KEvents, string.Join(",", evs.ToArray()) },
                { KVoidMin, ns(VoidMin) },
                { KRefundMin, ns(RefundMin) },
                { KDiscPct, ns(DiscPct) },
                { KPricePct, ns(PricePct) },
                { KShiftDiff, ns(ShiftDiff) },
                { KCreditMax, ns(CreditMax) },
                { KStockMin, ns(StockMin) },
                { KOpen, OwnKeys.Hhmm(Open) },
                { KClose, OwnKeys.Hhmm(Close) },
                { KBurstN, ns(BurstN) },
                { KBurstMin, ns(BurstMinutes) },
                { KLoginN, ns(LoginN) },
                { KOfflineMin, ns(OfflineMinutes) },
                { KQuietFrom, OwnKeys.Hhmm(QuietFrom) },
                { KQuietTo, OwnKeys.Hhmm(QuietTo) },
                { KMode, Mode },
                { KCapHour, ns(CapHour) },
                { KChannels, string.Join(",", ch.ToArray()) },
                { KManagers, Managers ? "1" : "0" },
                { KDaily, Daily ? "1" : "0" },
                { KAsk, Ask ? "1" : "0" },
                { KRemoveMin, ns(RemoveMin) },
                { KRemoveN, ns(RemoveN) },
                { KWeek, Week ? "1" : "0" }
            };
        }

        // What a setting must read as before it is
        // written, in plain terms; null when the value
        // may be written.
        public static string Invalid(string key, string value)
        {
            // A null value is checked as empty. Each case accepts empty where From would then keep
            // a default or leave a time unset; mode is the exception.
            string v = (value ?? "").Trim();
            switch (key)
            {
                case KOn: case KManagers: case KAsk: case KDaily: case KWeek:
                    // Only "0", "1" or empty pass, matching the exact comparisons From makes for
                    // these flags.
                    return v == "0" || v == "1" || v.Length == 0 ? null : "0 or 1";
                case KOpen: case KClose: case KQuietFrom: case KQuietTo:
                    return v.Length == 0 || OwnKeys.Minutes(v) >= 0
                        ? null : "a time HH:mm";
                case KMode:
                    // An empty mode is rejected here, even though From would quietly keep smart.
                    return v == OwnKeys.ModeSmart || v == OwnKeys.ModeNow
                        || v == OwnKeys.ModeHourly ? null : "smart, now or hourly";
                case KChannels:
                    // Empty pieces such as a trailing comma pass. "whatsapp" fails because
                    // Channels does not list it.
                    foreach (string c in v.Split(','))
                    {
                        string t = c.Trim();
                        if (t.Length > 0 && Array.IndexOf(OwnKeys.Channels, t) < 0)
                            return "app, telegram, email";
                    }
                    return null;
                case KEvents:
                    foreach (string c in v.Split(','))
                    {
                        string t = c.Trim();
                        // Every piece must pass Known, so a constant such as "proc_late" is
                        // rejected.
                        if (t.Length > 0 && !OwnKeys.Known(t)) return "known kinds";
                    }
                    return null;
                case KDiscPct: case KPricePct:
                    // The ranges here are the same as the clamps in From, so a value that passes
                    // reads back without being changed.
                    return Whole(v, 0, 100);
                case KBurstN:
                    return Whole(v, 2, 100);
                case KBurstMin:
                    return Whole(v, 1, 1440);
                case KCapHour: case KLoginN:
                    return Whole(v, 1, 200);
                case KOfflineMin:
                    return Whole(v, 5, 1440);
                case KRefundMin: case KShiftDiff: case KCreditMax:
                case KVoidMin: case KStockMin: case KRemoveMin:
                    // Money and stock thresholds share one bound here, though From clamps StockMin
                    // to 1000000000, so a larger stock value passes this check and is then reduced
                    // when read.
                    return Whole(v, 0, 100000000000);
                case KRemoveN:
                    return Whole(v, 0, 100);
            }
            // Keys outside the twenty-six are refused outright.
            return "unknown key";
        }

        // An empty value, or a whole number from min to
        // max; otherwise what it must read as.
        private static string Whole(string v, long min, long max)
        {
            // Empty passes because From then keeps the default.
            if (v.Length == 0) return null;
            long n;
            // NumberStyles.None is stricter than Long: "+5" and "-5" are refused here, though Long
            // would read them. "150" for a percentage returns "a whole number from 0 to 100".
            return long.TryParse(v, NumberStyles.None,
                CultureInfo.InvariantCulture, out n) && n >= min && n <= max
                ? null
                : "a whole number from " + min.ToString(CultureInfo.InvariantCulture)
                + " to " + max.ToString(CultureInfo.InvariantCulture);
        }

        private static long Long(string v, long def, long min, long max)
        {
            long n;
            // NumberStyles.Integer allows surrounding spaces and a leading sign. A number too
            // large for a long fails TryParse and gives the default rather than max.
            if (string.IsNullOrEmpty(v) || !long.TryParse(v,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return def;
            // The value is clamped: n = 250 with range 0 to 100 gives 100.
            return Math.Max(min, Math.Min(max, n));
        }
    }

    // Owner alerts and day counts worked out on the
    // desktop from its own sales, shifts and stock moves.
    public static class OwnLocal
    {
        // Local wall-clock to the instant.
        public static DateTimeOffset At(DateTime local)
        {
            // The kind is cleared because the DateTimeOffset constructor throws when a Local or
            // Utc value comes with an offset that does not match it. An unspecified value takes
            // any offset. GetUtcOffset of the local zone reads the value as local wall-clock time.
            DateTime u = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            TimeSpan off;
            // If the lookup throws ArgumentException, the instant is built at offset zero instead
            // of failing.
            try { off = TimeZoneInfo.Local.GetUtcOffset(u); }
            catch (ArgumentException) { off = TimeSpan.Zero; }
            return new DateTimeOffset(u, off);
        }

        // Per day and per cashier: receipts, sales,
        // discounts, voids, returns and refunds.
        public static Dictionary<DateTime, Dictionary<string, OwnDayStats>>
            Days(IList<Sale> sales)
        {
            Dictionary<DateTime, Dictionary<string, OwnDayStats>> res =
                new Dictionary<DateTime, Dictionary<string, OwnDayStats>>();
            // A null list gives an empty result, not an error.
            if (sales == null) return res;
            foreach (Sale s in sales)
            {
                Dictionary<string, OwnDayStats> day;
                // Days are keyed by the calendar date of the sale's own time, and cashiers by id,
                // with a null id grouped as "".
                if (!res.TryGetValue(s.Time.Date, out day))
                {
                    day = new Dictionary<string, OwnDayStats>();
                    res[s.Time.Date] = day;
                }
                string who = s.Cashier ?? "";
                OwnDayStats d;
                if (!day.TryGetValue(who, out d))
                {
                    // The name starts as the id; nothing here looks up a display name.
                    d = new OwnDayStats { Cashier = who, Name = who };
                    day[who] = d;
                }
                long total = Money.ToPiastres(s.Total);
                // Sales of any other kind still create a zero entry for their cashier on that day,
                // because the entry is made before the kind is checked.
                if (s.Kind == "SALE")
                {
                    d.Receipts++;
                    d.Sales += total;
                    d.Discounts += Money.ToPiastres(s.ManualDiscount);
                }
                else if (s.Kind == "VOID")
                    d.Voids++;
                else if (s.Kind == "RETURN")
                {
                    d.Returns++;
                    // The absolute value makes a return stored with a negative total still add a
                    // positive refund.
                    d.Refunds += Math.Abs(total);
                }
            }
            return res;
        }

        public static List<OwnEvent> Events(IList<Sale> sales,
            IList<string[]> shiftRows, IList<Movement> moves,
            IDictionary<string, Product> products, OwnSettings set,
            decimal capPct, Func<string, string, bool> can,
            DateTime from, DateTime to)
        {
            // Same as the overload below, with no till events.
            return Events(sales, shiftRows, moves, products, set,
                capPct, can, from, to, null);
        }

        // The events of the days from and to, from sales,
        // shift closes, stock moves and what the tills
        // recorded, newest first.
        public static List<OwnEvent> Events(IList<Sale> sales,
            IList<string[]> shiftRows, IList<Movement> moves,
            IDictionary<string, Product> products, OwnSettings set,
            decimal capPct, Func<string, string, bool> can,
            DateTime from, DateTime to, IList<TillEvent> tillEvents)
        {
            List<OwnEvent> res = new List<OwnEvent>();
            // Settings that are missing or off give no events at all, whatever the inputs hold.
            if (set == null || !set.On) return res;
            // Both ends are cut to whole dates and included, so from and to on the same day covers
            // that one day.
            DateTime start = from.Date;
            DateTime end = to.Date;

            List<Sale> own = new List<Sale>();
            if (sales != null)
                foreach (Sale s in sales)
                    if (s.Time.Date >= start && s.Time.Date <= end) own.Add(s);
            // Sorting by time is needed for the burst count below. Each void's window counts only
            // voids already added, which must be the earlier ones.
            own.Sort(delegate(Sale x, Sale y) { return x.Time.CompareTo(y.Time); });
            Dictionary<string, List<DateTime>> voids =
                new Dictionary<string, List<DateTime>>();
            foreach (Sale s in own)
            {
                DateTimeOffset off = At(s.Time);
                OwnSaleFacts facts = new OwnSaleFacts
                {
                    At = off, Detected = off,
                    Till = s.Till ?? "",
                    CashierId = s.Cashier ?? "",
                    Ref = "d#" + s.Till + "#" + s.Kind + "#" + s.DisplayNo + "#"
                        + s.Time.Ticks.ToString(CultureInfo.InvariantCulture),
                    ApprovalUnknown = true
                };
                if (s.Kind == "SALE")
                {
                    facts.CapPct = capPct;
                    // With no permission callback, the cashier is taken to have neither
                    // permission.
                    facts.CanDiscountOver = can != null && can(s.Cashier ?? "", "discount_over");
                    facts.CanPriceChange = can != null && can(s.Cashier ?? "", "price_change");
                    string level = s.PriceLevel ?? "";
                    // Gives null when the product is unknown, has no positive price, or the
                    // charged price fits by TillFigures.PriceFits. Otherwise it gives the listed
                    // price in piastres: Price2 at level "W" when positive, else the sale price
                    // when it is positive and below Price, else Price. Price 10 with sale price 8
                    // gives the piastres of 8.
                    facts.ListedIfOff = delegate(SaleLine l)
                    {
                        Product cur;
                        if (products == null
                            || !products.TryGetValue(l.ProductId ?? "", out cur)
                            || cur == null || cur.Price <= 0) return null;
                        if (TillFigures.PriceFits(l.Price, cur.Price, cur.SalePrice, cur.Price2,
                            level, cur.Modifiers, l.Modifiers)) return null;
                        return Money.ToPiastres(level == "W" && cur.Price2 > 0
                            ? cur.Price2
                            : (cur.SalePrice > 0 && cur.SalePrice < cur.Price
                                ? cur.SalePrice : cur.Price));
                    };
                }
                res.AddRange(OwnRules.OfSale(s, facts, set));
                if (s.Kind == "VOID" || s.Kind == "RETURN")
                {
                    if (set.Wants(OwnKeys.VoidBurst))
                    {
                        string who = s.Cashier ?? "";
                        List<DateTime> mine;
                        if (!voids.TryGetValue(who, out mine))
                        { mine = new List<DateTime>(); voids[who] = mine; }
                        // Each cashier's own void and return times build up here, in time order.
                        mine.Add(s.Time);
                        int inside = 0;
                        foreach (DateTime t in mine)
                            if (t > s.Time.AddMinutes(-set.BurstMinutes) && t <= s.Time) inside++;
                        OwnEvent ev = OwnRules.OfBurst(set, who, who, inside, off, off, "", "");
                        // A new burst event is added only if no event already in the list has the
                        // same Ref.
                        if (ev != null && !res.Exists(delegate(OwnEvent e) { return e.Ref == ev.Ref; })) res.Add(ev);
                    }
                }
            }

            if (shiftRows != null)
                foreach (string[] r in shiftRows)
                {
                    // Only rows with at least six columns and "CLOSE" in column 1 are used. Column
                    // 0 is the time, column 2 the cashier passed as id and name, column 3 the
                    // difference, column 5 the counted amount, and column 6, if present, is passed
                    // last.
                    if (r.Length < 6 || r[1] != "CLOSE") continue;
                    DateTime t = ShiftMath.T(r[0]);
                    if (t.Date < start || t.Date > end) continue;
                    long diff = Money.ToPiastres(Fmt.ParseMoney(r[3], 0));
                    long counted = Money.ToPiastres(Fmt.ParseMoney(r[5], 0));
                    OwnEvent ev = OwnRules.OfShift(set, r[0], r[2], r[2],
                        counted, diff, At(t), At(t), "", "", r.Length > 6 ? r[6] : "");
                    // Links on shift events are blanked.
                    if (ev != null) { ev.Link = ""; res.Add(ev); }
                }

            // Stock taken down by hand.
            if (moves != null)
                foreach (Movement m in moves)
                {
                    // Only hand edits that lower stock count. Additions and other move kinds are
                    // skipped.
                    if (m.Kind != "edit" || m.Delta >= 0) continue;
                    DateTimeOffset off;
                    // A move whose stamp does not parse is skipped. The date check then uses the
                    // date in the stamp's own offset.
                    if (!DateTimeOffset.TryParse(m.Stamp.At ?? "",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out off)) continue;
                    if (off.Date < start || off.Date > end) continue;
                    Product p = null;
                    if (products != null) products.TryGetValue(m.ProductId ?? "", out p);
                    // An unknown product falls back to its id for the name and 0 for the cost.
                    OwnEvent ev = OwnRules.OfStockCut(set,
                        "m#" + m.Stamp.Till + "#" + m.Stamp.Seq.ToString(CultureInfo.InvariantCulture)
                            + "#" + m.ProductId,
                        p != null ? p.Name : m.ProductId, m.ProductId, Money.ToThousandths(m.Delta),
                        p != null ? Money.ToPiastres(p.Cost) : 0, m.Ref, m.User, m.User, off, off, "", "");
                    if (ev != null) { ev.Link = ""; res.Add(ev); }
                }

            // What the tills recorded: drawers opened with no
            // sale and lines removed, with the removal counts.
            if (tillEvents != null)
            {
                // Counts are taken over the whole list before the date filter, so events outside
                // the range can add to them.
                Dictionary<string, int> counts = OwnRules.RemovalCounts(tillEvents);
                foreach (TillEvent t in tillEvents)
                {
                    DateTimeOffset off = t.Moment;
                    if (off.Date < start || off.Date > end) continue;
                    int box;
                    // An id with no count leaves box at 0.
                    counts.TryGetValue(t.Id, out box);
                    // Every kind other than "no_sale" goes to OfRemoval.
                    OwnEvent ev = t.Kind == "no_sale"
                        ? OwnRules.OfNoSale(set, t, off, off, "", "", t.Till)
                        : OwnRules.OfRemoval(set, t, box, off, off, "", "", t.Till);
                    if (ev != null && !res.Exists(delegate(OwnEvent e) { return e.Ref == ev.Ref; })) res.Add(ev);
                }
            }

            // Links beginning with a slash are blanked on every event, whichever rule built it.
            foreach (OwnEvent e in res)
                if (e.Link.StartsWith("/", StringComparison.Ordinal)) e.Link = "";
            // Newest first. List.Sort is not stable, so events at the same instant may come in any
            // order.
            res.Sort(delegate(OwnEvent x, OwnEvent y) { return y.At.CompareTo(x.At); });
            return res;
        }

        // Each cashier's day set against their own
        // previous twenty-eight days.
        public static List<OwnNeedsLine> Needs(IList<Sale> sales,
            IList<OwnEvent> dayEvents, DateTime day)
        {
            // Days runs over every sale given, and only then is it split into the target day and
            // the past.
            Dictionary<DateTime, Dictionary<string, OwnDayStats>> days = Days(sales);
            Dictionary<string, OwnDayStats> today;
            if (!days.TryGetValue(day.Date, out today)) today = new Dictionary<string, OwnDayStats>();
            if (dayEvents != null)
                foreach (OwnEvent e in dayEvents)
                {
                    // Alerts are counted per cashier for the day, from events dated that day in
                    // their own offset. Events with no cashier are skipped.
                    if (e.At.Date != day.Date || e.Cashier.Length == 0) continue;
                    OwnDayStats d;
                    if (!today.TryGetValue(e.Cashier, out d))
                    { d = new OwnDayStats { Cashier = e.Cashier, Name = e.Cashier }; today[e.Cashier] = d; }
                    d.Alerts++;
                }
            Dictionary<string, List<OwnDayStats>> past =
                new Dictionary<string, List<OwnDayStats>>();
            foreach (KeyValuePair<DateTime, Dictionary<string, OwnDayStats>> k in days)
            {
                if (k.Key >= day.Date) continue;
                // The past runs from day minus 28 through the day before, both included: for the
                // 29th of a month, the 1st through the 28th. Days on which a cashier sold nothing
                // add no entry to their list.
                if (k.Key < day.Date.AddDays(-28)) continue;
                foreach (KeyValuePair<string, OwnDayStats> d in k.Value)
                {
                    List<OwnDayStats> row;
                    if (!past.TryGetValue(d.Key, out row))
                    { row = new List<OwnDayStats>(); past[d.Key] = row; }
                    row.Add(d.Value);
                }
            }
            return OwnNorms.Compare(new List<OwnDayStats>(today.Values), past);
        }
    }
}
