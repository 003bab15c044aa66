using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// The stamp card: a punch per qualifying purchase towards one reward ("buy N and the
    /// 10th is free"). Kept separate from the points scheme: stamps have their own balance,
    /// their own ledger and their own vocabulary. Pure logic, no UI.
    /// </summary>
    public sealed class StampRules
    {
        public const string KeyOn = "stamp_enabled";
        public const string KeyNeeded = "stamp_needed";
        public const string KeyEarn = "stamp_earn";
        public const string KeyMin = "stamp_min";
        public const string KeyCats = "stamp_cats";
        public const string KeyPids = "stamp_pids";
        public const string KeyMax = "stamp_max";
        public const string KeyReward = "stamp_reward";
        public const string KeyExpiry = "stamp_expiry_days";
        public const string KeyReceipt = "stamp_receipt";

        public const string EarnVisit = "visit";
        public const string EarnItem = "item";

        /// <summary>The entitlement the card belongs to.</summary>
        public const string Feature = "loyalty";
        /// <summary>The capability within the entitlement.</summary>
        public const string Capability = "stamps";
        /// <summary>The right a take-back asks for.</summary>
        public const string Right = "discount_over";

        /// <summary>New installs: nine stamps fill a card.</summary>
        public const int DefNeeded = 9;
        /// <summary>Upper bound on the stamps a card needs.</summary>
        public const int MaxNeeded = 50;
        /// <summary>Cap on stamps one purchase can earn.</summary>
        public const int MaxPerReceipt = 100;
        /// <summary>Hard ceiling on the expiry, so DateTime.AddDays is never handed a value it cannot hold.</summary>
        public const int MaxExpiryDays = 3650;

        /// <summary>Off until the shop turns it on.</summary>
        public bool On;
        public int Needed = DefNeeded;
        /// <summary>EarnVisit (default) or EarnItem.</summary>
        public string Earn = EarnVisit;
        /// <summary>EarnVisit only: below this the visit earns nothing. Net of points paid.</summary>
        public decimal Min;
        /// <summary>Only these categories count (empty = any).</summary>
        public readonly List<string> Categories = new List<string>();
        /// <summary>Plus these items, any category.</summary>
        public readonly List<string> Products = new List<string>();
        /// <summary>Cap per receipt; 0 = no cap, taken from the settings.</summary>
        public int Max;
        /// <summary>Shown on screen and printed when a row is ready. Free text.</summary>
        public string Reward = "";
        /// <summary>Unserved stamps older than this many days lapse; 0 = never.</summary>
        public int ExpiryDays;
        /// <summary>Print the progress block on the receipt.</summary>
        public bool Receipt = true;

        public bool ItemMode { get { return Earn == EarnItem; } }

        public static StampRules Read(Func<string, string> get)
        {
            var r = new StampRules();
            if (get == null) return r;
            r.On = Flag(get(KeyOn), false);
            // Unreadable text falls back to 9 via Int; the result is then held to 1..50, so "0"
            // becomes 1 and "75" becomes 50.
            r.Needed = Clamp(Int(get(KeyNeeded), DefNeeded), 1, MaxNeeded);
            // Any value other than "item" (trimmed, any case) means per-visit earning.
            r.Earn = (get(KeyEarn) ?? "").Trim().ToLowerInvariant() == EarnItem ? EarnItem : EarnVisit;
            decimal mn = Fmt.IsBlank(get(KeyMin)) ? 0 : Fmt.ParseMoney(get(KeyMin), 0);
            // Negative values become 0 and values above 1,000,000 are capped. The rest is rounded
            // to cents away from zero, so 2.345 becomes 2.35.
            r.Min = mn < 0 ? 0 : (mn > 1000000m ? 1000000m : Math.Round(mn, 2, MidpointRounding.AwayFromZero));
            // Categories are de-duplicated ignoring case, matching how Qualifies compares them.
            // Product ids are de-duplicated and matched exactly.
            foreach (var c in LoyaltyRules.SplitList(get(KeyCats)))
                if (!Has(r.Categories, c)) r.Categories.Add(c);
            foreach (var p in LoyaltyRules.SplitList(get(KeyPids)))
                if (!r.Products.Contains(p)) r.Products.Add(p);
            r.Max = Clamp(Int(get(KeyMax), 0), 0, MaxPerReceipt);
            // Line breaks become spaces so the reward stays one line, and it is then cut to 80
            // characters.
            string reward = (get(KeyReward) ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            r.Reward = reward.Length > 80 ? reward.Substring(0, 80) : reward;
            r.ExpiryDays = Clamp(Int(get(KeyExpiry), 0), 0, MaxExpiryDays);
            r.Receipt = Flag(get(KeyReceipt), true);
            return r;
        }

        /// <summary>
        /// A null dictionary or a missing key reads as "", which every field treats as its default.
        /// </summary>
        public static StampRules From(IDictionary<string, string> kv)
        {
            return Read(delegate(string k) { string v; return kv != null && kv.TryGetValue(k, out v) ? v : ""; });
        }

        /// <summary>
        /// Writes the forms Read accepts back. Min uses "0.##" invariant, so 12.50 is written as
        /// "12.5".
        /// </summary>
        public Dictionary<string, string> ToSettings()
        {
            return new Dictionary<string, string>
            {
                { KeyOn, On ? "1" : "0" },
                { KeyNeeded, Needed.ToString(CultureInfo.InvariantCulture) },
                { KeyEarn, Earn },
                { KeyMin, Min.ToString("0.##", CultureInfo.InvariantCulture) },
                { KeyCats, LoyaltyRules.JoinList(Categories) },
                { KeyPids, LoyaltyRules.JoinList(Products) },
                { KeyMax, Max.ToString(CultureInfo.InvariantCulture) },
                { KeyReward, Reward ?? "" },
                { KeyExpiry, ExpiryDays.ToString(CultureInfo.InvariantCulture) },
                { KeyReceipt, Receipt ? "1" : "0" }
            };
        }

        /// <summary>
        /// With no categories and no products every line qualifies. Otherwise a listed product
        /// qualifies whatever its category.
        /// </summary>
        public bool Qualifies(SaleLine l)
        {
            if (l == null) return false;
            if (Categories.Count == 0 && Products.Count == 0) return true;
            if (Products.Contains(l.ProductId ?? "")) return true;
            return Has(Categories, l.Category);
        }

        private static bool Has(List<string> list, string v)
        {
            string s = (v ?? "").Trim();
            foreach (string c in list)
                if (string.Equals(c, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The same ten keys that ToSettings writes.
        /// </summary>
        public static readonly string[] Keys =
        {
            KeyOn, KeyNeeded, KeyEarn, KeyMin, KeyCats, KeyPids, KeyMax, KeyReward, KeyExpiry, KeyReceipt
        };

        private static bool Flag(string v, bool def)
        {
            string s = (v ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return def;
            // Any other non-empty value is off, e.g. "2" or "no".
            return s == "1" || s == "true" || s == "yes" || s == "on";
        }

        /// <summary>
        /// decimal.MinValue marks a parse failure and gives def. The value is clamped to the int
        /// range before the cast so it cannot overflow, then floored: 3.7 gives 3 and -0.5 gives
        /// -1.
        /// </summary>
        private static int Int(string s, int def)
        {
            decimal v = Fmt.ParseMoney(s, decimal.MinValue);
            if (v == decimal.MinValue) return def;
            if (v > int.MaxValue) return int.MaxValue;
            if (v < int.MinValue) return int.MinValue;
            return (int)Math.Floor(v);
        }

        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }

    /// <summary>
    /// One line of the stamp ledger: earnings, take-backs, redemptions, undone redemptions
    /// and adjustments. Own vocabulary, nothing shared with the points ledger.
    /// </summary>
    public sealed class StampEntry
    {
        public const string Earn = "EARN";
        public const string Back = "BACK";
        public const string Redeem = "REDEEM";
        public const string Undo = "UNDO";
        public const string Adjust = "ADJUST";

        /// <summary>
        /// Parse drops lines whose kind is not one of these five.
        /// </summary>
        public static bool KnownKind(string k) { return k == Earn || k == Back || k == Redeem || k == Undo || k == Adjust; }

        public int Count;
        public string Kind = StampEntry.Earn;
        /// <summary>EARN: the receipt that earned. BACK: the earning receipt it reverses.
        /// REDEEM: the redemption number. UNDO: the redemption it reverses.</summary>
        public string Ref = "";
        public string Receipt = "";
        public string By = "";
        public string Note = "";
        public DateTime Time;
        /// <summary>
        /// Entries built in memory keep long.MaxValue, and Parse sets 0. At the same time, loaded
        /// entries therefore sort before new ones.
        /// </summary>
        public long Order = long.MaxValue;
        public string CustomerId = "";
        public string CustomerName = "";
        public Stamp Stamp;

        /// <summary>Ties at one instant: EARN, UNDO, positive ADJUST, BACK, REDEEM, negative
        /// ADJUST, anything else.</summary>
        public int Rank
        {
            // At the same instant and order, gains come before removals, so the lots already hold
            // the stamps a take-back or negative adjustment removes.
            get
            {
                if (Kind == Earn) return 0;
                if (Kind == Undo) return 1;
                if (Kind == Adjust && Count < 0) return 5;
                if (Kind == Adjust) return 2;
                if (Kind == Back) return 3;
                if (Kind == Redeem) return 4;
                return 6;
            }
        }
    }

    /// <summary>
    /// A card's number at a glance (display only): held, progress within the current card,
    /// rows ready, taken back, lapsed, and when the next lot lapses.
    /// </summary>
    public sealed class StampState
    {
        public int Have;
        public int Needed = 9;
        public int Earned, TakenBack, Expired, Adjusted, Redeemed;
        /// <summary>When the earliest held lot lapses, and how many stamps it holds.</summary>
        public DateTime NextExpiry = DateTime.MinValue;
        public int NextExpiryCount;
        public DateTime LastVisit = DateTime.MinValue;

        /// <summary>Full rows ready to serve.</summary>
        public int Ready { get { return Needed <= 0 ? 0 : Have / Needed; } }
        /// <summary>Progress within the card being filled (0..Needed-1).</summary>
        public int Progress { get { return Needed <= 0 ? 0 : Have - Ready * Needed; } }
    }

    public sealed class ReceiptStamps
    {
        public string Label = "";
        public string Value = "";
        public string Reward = "";
        public string Link = "";
        public string LinkLabel = "";
    }

    /// <summary>
    /// The rules of the stamp card. Static and dependency-free.
    /// </summary>
    public static class StampCard
    {
        // Locale KEYS returned by CheckRedeem: callers resolve them into prose.
        public const string ErrOff = "stp_err_off";
        public const string ErrNotFull = "stp_err_not_full";
        public const string ErrNoCard = "stp_err_no_card";
        public const string ErrPending = "stp_err_pending";
        public const string ErrOffline = "stp_err_offline";
        public const string ErrPhone = "stp_err_phone";
        public const string ErrUsed = "stp_err_used";
        public const string ErrUndo = "stp_err_undo";
        public const string ErrReason = "stp_err_reason";
        public const string ErrWallet = "stp_err_wallet";

        /// <summary>The characters of a code: digits 2-9 and letters without I, L and O.</summary>
        public const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
        public const int CodeLength = 8;

        public const string FileHeader = "# time\tkind\tcustomerId\tcustomerName\tcount\treceipt\tref\tnote\tby\ttill\tseq\tat   - stamp card, append only, UTF-8";

        /// <summary>Units one purchase earns under rules r, 0 = none. Per visit, the amount
        /// paid net of points must be positive and reach the minimum.</summary>
        public static int Earned(StampRules r, Sale s)
        {
            // Only SALE receipts with a customer earn. Returns are handled by TakeBack.
            if (r == null || !r.On || s == null || s.Kind != "SALE" || Fmt.IsBlank(s.CustomerId)) return 0;
            int earned;
            if (r.ItemMode)
                earned = Units(r, s.Lines);
            else
            {
                decimal paid = s.Total - s.PointsPaid;
                // Paid must be positive even when Min is 0. A total of 50 paid fully with 50 in
                // points earns nothing.
                earned = paid > 0 && paid >= r.Min ? 1 : 0;
            }
            // Max 0 means no per-receipt cap here. Units applies its own ceiling of 100.
            if (r.Max > 0 && earned > r.Max) earned = r.Max;
            return earned;
        }

        /// <summary>Stamps of the qualifying item lines with a non-zero quantity and total; a
        /// fraction counts as one. Capped at the per-receipt ceiling whatever r is.</summary>
        public static int Units(StampRules r, IEnumerable<SaleLine> lines)
        {
            if (r == null || lines == null) return 0;
            long n = 0;
            foreach (var l in lines)
            {
                if (l == null || !r.Qualifies(l)) continue;
                // Quantities and totals are taken as absolute values, so the negative lines of a
                // return count the same as a sale.
                decimal q = Math.Abs(l.Qty);
                if (q <= 0 || Math.Abs(l.Total) <= 0) continue;
                // A quantity of 2.5 gives 2 stamps; 0.25 gives 1.
                long c = (long)Math.Floor(q);
                n += c < 1 ? 1 : c;
                // The long sum stops at the ceiling before it can overflow the int cast.
                if (n > StampRules.MaxPerReceipt) return StampRules.MaxPerReceipt;
            }
            return (int)n;
        }

        /// <summary>How many stamps a take-back removes: never more than the receipt still
        /// has earned.</summary>
        public static int TakeBack(StampRules r, Sale reversal, bool isVoid, bool fullyReturned, int earned, int takenBefore)
        {
            // Example: 5 earned and 3 already taken back leaves 2.
            int left = earned - takenBefore;
            if (left <= 0) return 0;
            if (isVoid) return left;
            // Per item, the reversal's lines are counted. Per visit, only a full return removes
            // the visit's stamp, and a partial return removes none.
            int n = r != null && r.ItemMode ? Units(r, reversal == null ? null : reversal.Lines)
                                            : (fullyReturned ? left : 0);
            // With 2 left and a reversal of 4 units, 2 are removed.
            return n <= left ? n : left;
        }

        /// <summary>Rebuilds the card from the ledger — held, earned, taken back, lapsed,
        /// adjusted, redeemed and when the next lot lapses. A take-back first removes stamps
        /// from the lots its receipt earned, then from the oldest lots.</summary>
        public static StampState State(IEnumerable<StampEntry> history, int needed, int expiryDays, DateTime now)
        {
            // A needed of 0 or less falls back to 9.
            var st = new StampState(); st.Needed = needed > 0 ? needed : StampRules.DefNeeded;
            var ordered = Sorted(history);
            var lots = new List<Lot>();
            foreach (var e in ordered)
            {
                // Lots lapse up to each entry's time first, so a removal never takes stamps that
                // had already lapsed by then.
                Lapse(lots, st, expiryDays, e.Time);
                if (e.Kind == StampEntry.Earn) { st.Earned += Math.Max(0, e.Count); if (e.Time > st.LastVisit) st.LastVisit = e.Time; }
                else if (e.Kind == StampEntry.Back) st.TakenBack += Math.Max(0, -e.Count);
                else if (e.Kind == StampEntry.Redeem) st.Redeemed++;
                else if (e.Kind == StampEntry.Undo) st.Redeemed--;
                else if (e.Kind == StampEntry.Adjust) st.Adjusted += e.Count;
                // Every positive count opens a lot. Only EARN lots carry the receipt reference a
                // later BACK looks for.
                if (e.Count > 0) lots.Add(new Lot { Ref = e.Kind == StampEntry.Earn ? (e.Ref ?? "") : "", At = e.Time, Left = e.Count });
                else
                {
                    // Removals beyond what the lots hold are dropped, so Have never goes below 0.
                    int take = -e.Count;
                    if (take > 0 && e.Kind == StampEntry.Back && !Fmt.IsBlank(e.Ref))
                        foreach (var l in lots)
                        {
                            if (take <= 0) break;
                            if (l.Ref == e.Ref && l.Left > 0) { int u = Math.Min(take, l.Left); l.Left -= u; take -= u; }
                        }
                    // Lots were added in ledger order, so this takes from the oldest first.
                    foreach (var l in lots)
                    {
                        if (take <= 0) break;
                        if (l.Left <= 0) continue;
                        int u = Math.Min(take, l.Left); l.Left -= u; take -= u;
                    }
                }
            }
            Lapse(lots, st, expiryDays, now);
            int held = 0; foreach (var l in lots) held += l.Left;
            st.Have = held;
            // Lots that lapse at the same moment are added together into NextExpiryCount.
            if (expiryDays > 0)
                foreach (var l in lots)
                {
                    if (l.Left <= 0) continue;
                    DateTime at = l.At.AddDays(expiryDays);
                    if (st.NextExpiry == DateTime.MinValue || at < st.NextExpiry) { st.NextExpiry = at; st.NextExpiryCount = l.Left; }
                    else if (at == st.NextExpiry) st.NextExpiryCount += l.Left;
                }
            // More undos than redemptions shows 0, not a negative count.
            if (st.Redeemed < 0) st.Redeemed = 0;
            return st;
        }

        private sealed class Lot { public string Ref = ""; public DateTime At; public int Left; }

        /// <summary>
        /// A lot lapses at exactly its time plus expiryDays. With 30 days, a lot from 1 March 10:00
        /// lapses at 31 March 10:00.
        /// </summary>
        private static void Lapse(List<Lot> lots, StampState st, int expiryDays, DateTime at)
        {
            if (expiryDays <= 0) return;
            foreach (var l in lots)
                if (l.Left > 0 && l.At.AddDays(expiryDays) <= at) { st.Expired += l.Left; l.Left = 0; }
        }

        /// <summary>The ledger by time, then order, then rank; ties kept in file order.</summary>
        public static List<StampEntry> Sorted(IEnumerable<StampEntry> history)
        {
            var list = new List<KeyValuePair<int, StampEntry>>();
            int i = 0;
            // Null entries are dropped. Each entry keeps its position in the input as the final
            // sort key.
            if (history != null) foreach (var e in history) if (e != null) list.Add(new KeyValuePair<int, StampEntry>(i++, e));
            // List.Sort is not stable, so the file position is needed to keep ties in file order.
            list.Sort(delegate(KeyValuePair<int, StampEntry> a, KeyValuePair<int, StampEntry> b)
            {
                int c = a.Value.Time.CompareTo(b.Value.Time);
                if (c == 0) c = a.Value.Order.CompareTo(b.Value.Order);
                if (c == 0) c = a.Value.Rank.CompareTo(b.Value.Rank);
                if (c == 0) c = a.Key.CompareTo(b.Key);
                return c;
            });
            var o = new List<StampEntry>();
            foreach (var p in list) o.Add(p.Value);
            return o;
        }

        /// <summary>
        /// Whether a card may be redeemed: full, enough to serve a row. The reason is a
        /// locale key, "" when the card may be redeemed.
        /// </summary>
        public static string CheckRedeem(StampState st)
        {
            // Only the not-full key comes from here; the other Err keys are for callers.
            return st != null && st.Needed > 0 && st.Have >= st.Needed ? "" : StampCard.ErrNotFull;
        }

        /// <summary>
        /// The next redemption number: one past the highest number recorded in the history.
        /// </summary>
        public static int NextRedemption(IEnumerable<StampEntry> history)
        {
            // Refs that are not whole numbers are ignored, and an empty history gives 1. An undone
            // redemption keeps its REDEEM line, so its number is not reused.
            int hi = 0;
            if (history != null)
                foreach (var e in history)
                {
                    if (e.Kind != StampEntry.Redeem) continue;
                    int n;
                    if (int.TryParse(e.Ref, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > hi) hi = n;
                }
            return hi + 1;
        }

        /// <summary>Stamps given (net of take-backs) and cards redeemed (net of undos) from
        /// 'from' up to, not including, 'to'.</summary>
        public static void Period(IEnumerable<StampEntry> history, DateTime from, DateTime to, out int given, out int redeemed)
        {
            given = 0; redeemed = 0;
            if (history == null) return;
            foreach (var e in history)
            {
                if (e.Time < from || e.Time >= to) continue;
                // BACK counts are negative, so EARN 3 plus BACK -1 gives 2. ADJUST lines are not
                // counted.
                if (e.Kind == StampEntry.Earn || e.Kind == StampEntry.Back) given += e.Count;
                else if (e.Kind == StampEntry.Redeem) redeemed++;
                else if (e.Kind == StampEntry.Undo) redeemed--;
            }
        }

        /// <summary>
        /// The receipt's stamp block: progress as "3 of 10", the reward when a row is ready,
        /// and the link — or null when there is no state.
        /// </summary>
        public static ReceiptStamps ForReceipt(StampState st, string reward, string link, string locale)
        {
            if (st == null) return null;
            // An empty locale uses the current L.Locale.
            var w = L.For(string.IsNullOrEmpty(locale) ? L.Locale : locale);
            var rs = new ReceiptStamps();
            rs.Label = w.T("stp_r_stamps");
            rs.Value = w.T("stp_r_of", st.Progress, st.Needed);
            if (st.Ready > 0)
                rs.Reward = st.Ready > 1
                    ? w.T("stp_r_ready_n", st.Ready, Fmt.IsBlank(reward) ? w.T("stp_reward_default") : reward)
                    : w.T("stp_r_ready", Fmt.IsBlank(reward) ? w.T("stp_reward_default") : reward);
            rs.Link = link ?? "";
            // The link label appears only when there is a link.
            rs.LinkLabel = rs.Link.Length > 0 ? w.T("stp_r_link") : "";
            return rs;
        }

        /// <summary>
        /// A code from 8 bytes of randomness, one character per byte; a missing byte counts as 0.
        /// </summary>
        public static string CodeFrom(byte[] random)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < CodeLength; i++)
                sb.Append(CodeAlphabet[(random == null || i >= random.Length ? 0 : random[i]) % CodeAlphabet.Length]);
            return sb.ToString();
        }

        /// <summary>The typed form: Arabic-Indic digits become ASCII, letters are uppercased,
        /// spaces, dashes and underscores are skipped. Returns "" on any character outside
        /// the alphabet or when the length is not a code's.</summary>
        public static string NormCode(string raw)
        {
            var sb = new StringBuilder();
            string s = raw ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Arabic-Indic and Extended Arabic-Indic digits map to ASCII. A typed 0 or 1 then
                // fails the alphabet check.
                if (c >= '\u0660' && c <= '\u0669') c = (char)('0' + (c - '\u0660'));
                else if (c >= '\u06F0' && c <= '\u06F9') c = (char)('0' + (c - '\u06F0'));
                c = char.ToUpperInvariant(c);
                if (c == ' ' || c == '-' || c == '_') continue;
                if (CodeAlphabet.IndexOf(c) < 0) return "";
                sb.Append(c);
            }
            // "abcd-2345" becomes "ABCD2345". Anything not exactly 8 characters after skipping
            // gives "".
            return sb.Length == CodeLength ? sb.ToString() : "";
        }

        /// <summary>"XXXX-XXXX" for the screen and the printed card.</summary>
        public static string ShowCode(string code)
        {
            string c = code ?? "";
            // Codes of any other length are returned unchanged.
            return c.Length == CodeLength ? c.Substring(0, 4) + "-" + c.Substring(4) : c;
        }

        /// <summary>
        /// One TSV line, the till stamp columns last.
        /// </summary>
        public static string Line(StampEntry e)
        {
            // Column order must match FileHeader and the indexes in Parse: time through by in
            // 0..8, then the till stamp in 9..11. A null Stamp writes empty stamp cells.
            return Fmt.DateTime(e.Time) + "\t" + e.Kind + "\t" + Tsv.Clean(e.CustomerId) + "\t" + Tsv.Clean(e.CustomerName) + "\t" +
                e.Count.ToString(CultureInfo.InvariantCulture) + "\t" + Tsv.Clean(e.Receipt) + "\t" + Tsv.Clean(e.Ref) + "\t" +
                Tsv.Clean(e.Note) + "\t" + Tsv.Clean(e.By) + "\t" + (e.Stamp ?? new Stamp()).Cols() + "\r\n";
        }

        /// <summary>
        /// Reads one line; null when it is blank, a comment, has an unknown kind or is
        /// otherwise unusable.
        /// </summary>
        public static StampEntry Parse(string raw)
        {
            // This also skips the FileHeader line.
            if (raw == null || raw.Trim().Length == 0 || raw.StartsWith("#")) return null;
            string[] f = raw.Split('\t');
            // Only the first five columns are required; older, shorter lines still load.
            if (f.Length < 5) return null;
            var e = new StampEntry();
            if (!DateTime.TryParseExact(f[0], "yyyy-MM-dd HH:mm:ss", Fmt.Inv, DateTimeStyles.None, out e.Time)) return null;
            e.Kind = f[1].Trim();
            if (!StampEntry.KnownKind(e.Kind)) return null;
            e.CustomerId = f[2].Trim();
            // Name, note and by are kept untrimmed, unlike the id and reference columns.
            e.CustomerName = f[3];
            if (!int.TryParse(f[4].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out e.Count)) return null;
            e.Receipt = f.Length > 5 ? f[5].Trim() : "";
            e.Ref = f.Length > 6 ? f[6].Trim() : "";
            e.Note = f.Length > 7 ? f[7] : "";
            e.By = f.Length > 8 ? f[8] : "";
            e.Stamp = Stamp.Read(f, 9);
            e.Order = 0L;
            return e;
        }

        /// <summary>One customer's ledger.</summary>
        public static List<StampEntry> For(IEnumerable<StampEntry> all, string cid)
        {
            var o = new List<StampEntry>();
            if (all == null) return o;
            foreach (var e in all)
                if (e != null && e.CustomerId == (cid ?? "")) o.Add(e);
            return o;
        }

        /// <summary>A ledger row as words (localised); the kind alone when there is no detail.</summary>
        public static string Describe(StampEntry e, LocaleStrings w)
        {
            if (e == null) return "";
            // The locale key comes from the kind, e.g. "stp_k_earn".
            string kind = w.T("stp_k_" + e.Kind.ToLowerInvariant());
            string extra = "";
            if (e.Kind == StampEntry.Earn || e.Kind == StampEntry.Back)
            {
                if (!Fmt.IsBlank(e.Receipt)) extra = w.T("stp_h_receipt") + " " + e.Receipt;
            }
            else if (e.Kind == StampEntry.Redeem || e.Kind == StampEntry.Undo)
            {
                if (!Fmt.IsBlank(e.Ref)) extra = "#" + e.Ref + (Fmt.IsBlank(e.Receipt) ? "" : " · " + w.T("stp_h_receipt") + " " + e.Receipt);
            }
            if (!Fmt.IsBlank(e.Note)) extra = (extra.Length > 0 ? extra + " · " : "") + e.Note;
            return extra.Length > 0 ? kind + ": " + extra : kind;
        }
    }
}
