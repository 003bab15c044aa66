/*
 * Records each payment made for a range of days, validates and normalizes it, stores it as a TSV
 * row or as JSON, and later checks it against freshly computed figures. TakeNumbers copies a
 * report's totals for the settled days and writes the per-day snapshot. Changes reads that
 * snapshot back through SnapshotDays and lists each day whose recomputed numbers differ. Status
 * gathers the settlements that touch a report range, those changes, the gaps between settlements
 * and the span since the last settlement, and SetUnsettled then fills in the totals for that span
 * from a second report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // ==================================================================== //
    //  تسوية التوريد لمصلحة الضرائب                                          //
    // ==================================================================== //
    //
    //  التسوية تثبّت أرقام المدى الذي أُبلغ عنه مع لقطة لكل يوم وقتها. ثم يُعاد
    //  حساب المدى نفسه فيُقارن باللقطة — فيظهر ما تغيّر بعد التسوية.
    //
    //  اللقطة (`snapshot`) في عمود خاص بها: day:records:total:vat:service لكل
    //  يوم فيه سجلات، مفصولة بـ ";".

    // تسوية واحدة: المدى والمبلغ المدفوع وأرقام المدى ولقطته يوماً يوماً.
    public sealed class TaxSettlement
    {
        public string Id = "";
        /// <summary>
        /// Both ends are inclusive. Normalize sets them to midnight, which Covers and TakeNumbers
        /// depend on when they compare them with plain dates.
        /// </summary>
        public DateTime From;
        public DateTime To;
        public DateTime PaidOn;
        public long Amount;
        public string Reference = "";
        public string Note = "";
        public string By = "";
        /// <summary>
        /// At, EditedAt and CancelledAt are kept as text and written to TSV as they are, without
        /// cleaning.
        /// </summary>
        public string At = "";
        public string EditedBy = "";
        public string EditedAt = "";
        /// <summary>
        /// A cancelled settlement never covers or overlaps anything, and Active drops it, so it
        /// takes no part in validation, gaps or status.
        /// </summary>
        public bool Cancelled;
        public string CancelledBy = "";
        public string CancelledAt = "";
        /// <summary>
        /// Vat, Service and Receipts are filled by TakeNumbers from the report days inside
        /// From..To.
        /// </summary>
        public long Vat;
        public long Service;
        public int Receipts;
        public string Snapshot = "";

        /// <summary>
        /// The order must match the indices used by ToTsv and FromTsv, because TsvHeader is built
        /// from this array.
        /// </summary>
        private static readonly string[] Cols = new string[] {
            "id", "from", "to", "paid_on", "amount", "reference", "note",
            "by", "at", "edited_by", "edited_at", "cancelled", "cancelled_by",
            "cancelled_at", "vat", "service", "receipts", "snapshot",
        };

        public bool Covers(DateTime day)
        {
            return !Cancelled && day.Date >= From && day.Date <= To;
        }

        /// <summary>
        /// Inclusive interval test. A settlement for 1–10 Mar overlaps a query for 10–20 Mar,
        /// because 10 ≤ 10 and 20 ≥ 1.
        /// </summary>
        public bool Overlaps(DateTime from, DateTime to)
        {
            return !Cancelled && from.Date <= To && to.Date >= From;
        }

        // يجمع أرقام الأيام الواقعة في المدى ويكتب لقطتها.
        public void TakeNumbers(TaxReport r)
        {
            // Resets the totals first, so calling this twice with the same report does not double
            // them.
            Vat = 0;
            Service = 0;
            Receipts = 0;
            StringBuilder snap = new StringBuilder();
            foreach (KeyValuePair<string, TaxTotals> kv in r.Days)
            {
                DateTime day = Fmt.ParseDate(kv.Key);
                if (day < From || day > To) continue;
                TaxTotals t = kv.Value;
                Vat += t.NetVat;
                Service += t.NetService;
                Receipts += t.Receipts;
                // Days with no records still add to the totals but are left out of the snapshot.
                // Changes later reads a missing day as four zeros.
                if (t.Records == 0) continue;
                if (snap.Length > 0) snap.Append(';');
                // The field order day, records, total, vat, service must match the order
                // SnapshotDays reads back into indices 0 to 3.
                snap.Append(string.Join(":", new string[] {
                    kv.Key,
                    t.Records.ToString(CultureInfo.InvariantCulture),
                    t.NetTotal.ToString(CultureInfo.InvariantCulture),
                    t.NetVat.ToString(CultureInfo.InvariantCulture),
                    t.NetService.ToString(CultureInfo.InvariantCulture) }));
            }
            Snapshot = snap.ToString();
        }

        // اللقطة مفكوكة: اليوم ← {records, total, vat, service}. المقطع التالف يُتجاهَل.
        public Dictionary<string, long[]> SnapshotDays()
        {
            Dictionary<string, long[]> days =
                new Dictionary<string, long[]>(StringComparer.Ordinal);
            // A null or empty snapshot splits into a single empty segment, which is skipped, so
            // the result is an empty dictionary.
            foreach (string part in (Snapshot ?? "").Split(';'))
            {
                string[] f = part.Split(':');
                // Fields beyond the fifth are ignored. If a day appears twice, the later segment
                // replaces the earlier one.
                if (f.Length < 5) continue;
                long[] v = new long[4];
                bool ok = true;
                for (int i = 0; i < 4; i++)
                    if (!long.TryParse(f[i + 1], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out v[i]))
                        ok = false;
                // A segment where any of the four numbers fails to parse is dropped whole, even if
                // some values were already parsed.
                if (ok) days[f[0]] = v;
            }
            return days;
        }

        public TaxSettlement Copy()
        {
            // A shallow copy. Every field is a string, date, number or bool, so assigning a field
            // on the copy leaves the original unchanged.
            return (TaxSettlement) MemberwiseClone();
        }

        public string ToTsv()
        {
            // Columns follow the order in Cols. Only the free-text fields go through Tsv.Clean,
            // and Cancelled is written as 1 or 0.
            return string.Join("\t", new string[] {
                Id, Fmt.Date(From), Fmt.Date(To), Fmt.Date(PaidOn),
                Amount.ToString(CultureInfo.InvariantCulture),
                Tsv.Clean(Reference), Tsv.Clean(Note), Tsv.Clean(By), At,
                Tsv.Clean(EditedBy), EditedAt,
                Cancelled ? "1" : "0", Tsv.Clean(CancelledBy), CancelledAt,
                Vat.ToString(CultureInfo.InvariantCulture),
                Service.ToString(CultureInfo.InvariantCulture),
                Receipts.ToString(CultureInfo.InvariantCulture),
                Snapshot ?? "" });
        }

        // سطر العناوين والسطر الفارغ والسطر الناقص ← null.
        public static TaxSettlement FromTsv(string line)
        {
            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith("id\t", StringComparison.Ordinal)) return null;
            // Removes a trailing CR so that files with Windows line endings split the same way.
            string[] f = line.TrimEnd('\r', '\n').Split('\t');
            if (f.Length < 5) return null;
            TaxSettlement s = new TaxSettlement();
            s.Id = f[0];
            s.From = Fmt.ParseDate(f[1]);
            s.To = Fmt.ParseDate(f[2]);
            s.PaidOn = Fmt.ParseDate(f[3]);
            // A missing Id or an unparsed From or To, which shows up as DateTime.MinValue, rejects
            // the row. An unparsed PaidOn is kept.
            if (s.Id.Length == 0 || s.From == DateTime.MinValue || s.To == DateTime.MinValue)
                return null;
            // If parsing fails, TryParse leaves the amount at 0.
            long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Amount);
            // Col returns an empty string for columns past the end of the row, so shorter rows
            // load with empty text, zero totals and no snapshot.
            s.Reference = Col(f, 5);
            s.Note = Col(f, 6);
            s.By = Col(f, 7);
            s.At = Col(f, 8);
            s.EditedBy = Col(f, 9);
            s.EditedAt = Col(f, 10);
            // Only the exact text 1 marks a row as cancelled.
            s.Cancelled = Col(f, 11) == "1";
            s.CancelledBy = Col(f, 12);
            s.CancelledAt = Col(f, 13);
            long.TryParse(Col(f, 14), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Vat);
            long.TryParse(Col(f, 15), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Service);
            int.TryParse(Col(f, 16), NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Receipts);
            s.Snapshot = Col(f, 17);
            return s;
        }

        public static string TsvHeader
        {
            get { return string.Join("\t", Cols); }
        }

        private static string Col(string[] f, int i)
        {
            return i < f.Length ? f[i] : "";
        }

        public JsonObj ToJson()
        {
            // Null text fields are written as empty strings. Receipts is cast to long to use the
            // numeric Set overload.
            return JsonText.Obj()
                .Set("id", Id).Set("from", Fmt.Date(From)).Set("to", Fmt.Date(To))
                .Set("paid_on", Fmt.DateOrEmpty(PaidOn)).Set("amount", Amount)
                .Set("reference", Reference ?? "").Set("note", Note ?? "")
                .Set("by", By ?? "").Set("at", At ?? "")
                .Set("edited_by", EditedBy ?? "").Set("edited_at", EditedAt ?? "")
                .Set("cancelled", Cancelled)
                .Set("cancelled_by", CancelledBy ?? "").Set("cancelled_at", CancelledAt ?? "")
                .Set("vat", Vat).Set("service", Service)
                .Set("receipts", (long) Receipts)
                .Set("snapshot", Snapshot ?? "");
        }

        public static TaxSettlement FromJson(object o)
        {
            // Unlike FromTsv, this applies no validation. A row with no id or bad dates is
            // returned as it is.
            return new TaxSettlement
            {
                Id = JsonText.Str(o, "id"),
                From = Fmt.ParseDate(JsonText.Str(o, "from")),
                To = Fmt.ParseDate(JsonText.Str(o, "to")),
                PaidOn = Fmt.ParseDate(JsonText.Str(o, "paid_on")),
                Amount = JsonText.Long(o, "amount"),
                Reference = JsonText.Str(o, "reference"),
                Note = JsonText.Str(o, "note"),
                By = JsonText.Str(o, "by"),
                At = JsonText.Str(o, "at"),
                EditedBy = JsonText.Str(o, "edited_by"),
                EditedAt = JsonText.Str(o, "edited_at"),
                Cancelled = JsonText.Bool(o, "cancelled"),
                CancelledBy = JsonText.Str(o, "cancelled_by"),
                CancelledAt = JsonText.Str(o, "cancelled_at"),
                Vat = JsonText.Long(o, "vat"),
                Service = JsonText.Long(o, "service"),
                Receipts = JsonText.Int(o, "receipts", 0),
                Snapshot = JsonText.Str(o, "snapshot")
            };
        }
    }

    /// <summary>
    /// One day on which a settlement's snapshot no longer matches the recomputed report. The Was
    /// values come from the snapshot and the Now values from the report, and either side is zeros
    /// when its day is absent.
    /// </summary>
    public sealed class TaxDayChange
    {
        public string Day = "";
        public string SettlementId = "";
        public long WasRecords, NowRecords;
        public long WasTotal, NowTotal;
        public long WasVat, NowVat;
        public long WasService, NowService;

        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("day", Day).Set("settlement", SettlementId)
                .Set("was_records", WasRecords).Set("now_records", NowRecords)
                .Set("was_total", WasTotal).Set("now_total", NowTotal)
                .Set("was_vat", WasVat).Set("now_vat", NowVat)
                .Set("was_service", WasService).Set("now_service", NowService);
        }

        public static TaxDayChange FromJson(object o)
        {
            return new TaxDayChange
            {
                Day = JsonText.Str(o, "day"),
                SettlementId = JsonText.Str(o, "settlement"),
                WasRecords = JsonText.Long(o, "was_records"),
                NowRecords = JsonText.Long(o, "now_records"),
                WasTotal = JsonText.Long(o, "was_total"),
                NowTotal = JsonText.Long(o, "now_total"),
                WasVat = JsonText.Long(o, "was_vat"),
                NowVat = JsonText.Long(o, "now_vat"),
                WasService = JsonText.Long(o, "was_service"),
                NowService = JsonText.Long(o, "now_service")
            };
        }
    }

    // حالة التوريد لمدى، قاعدةً لآخر تسوية.
    public sealed class TaxStatus
    {
        /// <summary>
        /// DateTime.MinValue on these three dates means the value was not set, and AnySettled tests
        /// LastSettled against it.
        /// </summary>
        public DateTime LastSettled = DateTime.MinValue;    // آخر يوم مشمول بتسوية صالحة
        public DateTime UnsettledSince = DateTime.MinValue; // يومٌ بعد آخر تسوية
        public DateTime UnsettledTo = DateTime.MinValue;    // اليوم (سقف العدّ)
        /// <summary>
        /// These three totals stay zero until SetUnsettled copies them from a report covering the
        /// unsettled span.
        /// </summary>
        public long UnsettledVat;
        public long UnsettledService;
        public int UnsettledReceipts;
        public int SettledDaysInRange;
        /// <summary>
        /// Active settlements that overlap the report range, in Active's order.
        /// </summary>
        public readonly List<TaxSettlement> InRange = new List<TaxSettlement>();
        public readonly List<TaxDayChange> Changes = new List<TaxDayChange>();
        /// <summary>
        /// Gaps are computed across all active settlements, not only those in the report range.
        /// </summary>
        public readonly List<KeyValuePair<DateTime, DateTime>> Gaps =
            new List<KeyValuePair<DateTime, DateTime>>();

        public bool AnySettled { get { return LastSettled != DateTime.MinValue; } }

        public JsonObj ToJson()
        {
            List<object> inr = new List<object>(), chg = new List<object>();
            List<object> gap = new List<object>();
            foreach (TaxSettlement s in InRange) inr.Add(s.ToJson());
            foreach (TaxDayChange c in Changes) chg.Add(c.ToJson());
            foreach (KeyValuePair<DateTime, DateTime> g in Gaps)
                gap.Add(JsonText.Obj()
                    .Set("from", Fmt.Date(g.Key)).Set("to", Fmt.Date(g.Value)));
            return JsonText.Obj()
                .Set("last_settled", Fmt.DateOrEmpty(LastSettled))
                .Set("unsettled_since", Fmt.DateOrEmpty(UnsettledSince))
                .Set("unsettled_to", Fmt.DateOrEmpty(UnsettledTo))
                .Set("unsettled_vat", UnsettledVat)
                .Set("unsettled_service", UnsettledService)
                .Set("unsettled_receipts", (long) UnsettledReceipts)
                .Set("settled_days_in_range", (long) SettledDaysInRange)
                .Set("in_range", inr).Set("changes", chg).Set("gaps", gap);
        }

        public static TaxStatus FromJson(object o)
        {
            TaxStatus s = new TaxStatus();
            // A null input yields an empty status, with no settlement recorded and empty lists.
            if (o == null) return s;
            s.LastSettled = Fmt.ParseDate(JsonText.Str(o, "last_settled"));
            s.UnsettledSince = Fmt.ParseDate(JsonText.Str(o, "unsettled_since"));
            s.UnsettledTo = Fmt.ParseDate(JsonText.Str(o, "unsettled_to"));
            s.UnsettledVat = JsonText.Long(o, "unsettled_vat");
            s.UnsettledService = JsonText.Long(o, "unsettled_service");
            s.UnsettledReceipts = JsonText.Int(o, "unsettled_receipts", 0);
            s.SettledDaysInRange = JsonText.Int(o, "settled_days_in_range", 0);
            foreach (object x in JsonText.Arr(o, "in_range"))
                s.InRange.Add(TaxSettlement.FromJson(x));
            foreach (object x in JsonText.Arr(o, "changes"))
                s.Changes.Add(TaxDayChange.FromJson(x));
            foreach (object x in JsonText.Arr(o, "gaps"))
                s.Gaps.Add(new KeyValuePair<DateTime, DateTime>(
                    Fmt.ParseDate(JsonText.Str(x, "from")),
                    Fmt.ParseDate(JsonText.Str(x, "to"))));
            return s;
        }
    }

    public static class TaxSettlements
    {
        /// <summary>
        /// Validate returns one of these codes, or an empty string when the candidate passes every
        /// check.
        /// </summary>
        public const string ErrRange = "tax_bad_range";
        public const string ErrFuture = "tax_future";
        public const string ErrLong = "tax_too_long";
        public const string ErrAmount = "tax_bad_amount";
        public const string ErrOverlap = "tax_overlap";
        public const string ErrCancelled = "tax_cancelled";
        public const string ErrNotFound = "tax_not_found";
        /// <summary>
        /// Validate rejects a span when To minus From reaches 366 days. 1 Jan to 31 Dec of a leap
        /// year is a difference of 365 and is accepted, so at most 366 days fit, counted
        /// inclusively.
        /// </summary>
        public const int MaxDays = 366;
        public const int MaxText = 200;

        // النشطة فقط (غير الملغاة) مرتّبة ببداية المدى ثم بالمعرّف.
        public static List<TaxSettlement> Active(IEnumerable<TaxSettlement> all)
        {
            // A null input gives an empty list.
            List<TaxSettlement> rows = new List<TaxSettlement>();
            if (all != null)
                foreach (TaxSettlement s in all)
                    if (!s.Cancelled) rows.Add(s);
            rows.Sort(delegate (TaxSettlement a, TaxSettlement b)
            {
                int c = a.From.CompareTo(b.From);
                // Ties on From fall back to an ordinal Id comparison, which gives the same order
                // on every run even though List.Sort is not stable.
                return c == 0 ? string.CompareOrdinal(a.Id, b.Id) : c;
            });
            return rows;
        }

        // المدى صحيح ولا يتجاوز اليوم ولا يبلغ MaxDays يوماً، والمبلغ غير سالب،
        // ولا تقاطع مع تسوية نشطة (ما عدا excludeId حين تُعدَّل).
        public static string Validate(IEnumerable<TaxSettlement> all, TaxSettlement cand,
            DateTime today, string excludeId, out TaxSettlement clash)
        {
            // Checks run in a fixed order, and the first failure is returned. clash is set only
            // when an overlap is found.
            clash = null;
            if (cand.From == DateTime.MinValue || cand.To == DateTime.MinValue ||
                cand.To < cand.From) return ErrRange;
            if (cand.To.Date > today.Date) return ErrFuture;
            // Measures the raw difference between the two values, so times left on From or To
            // would count as fractions of a day.
            if ((cand.To - cand.From).TotalDays >= MaxDays) return ErrLong;
            if (cand.Amount < 0) return ErrAmount;
            foreach (TaxSettlement s in Active(all))
            {
                // During an edit the row being edited is skipped, so it does not clash with its
                // own earlier range. With a null excludeId every active row is checked.
                if (excludeId != null && s.Id == excludeId) continue;
                if (!s.Overlaps(cand.From, cand.To)) continue;
                clash = s;
                return ErrOverlap;
            }
            return "";
        }

        // تطبيع قبل الحفظ: التواريخ بداية اليوم، تاريخ الدفع الخالي ← اليوم،
        // النصوص مقصوصة ومن دون تبويب/سطر جديد (من أجل TSV).
        public static void Normalize(TaxSettlement s, DateTime today)
        {
            s.From = s.From.Date;
            s.To = s.To.Date;
            // A missing payment date becomes today.
            s.PaidOn = s.PaidOn == DateTime.MinValue ? today.Date : s.PaidOn.Date;
            s.Reference = Cut(s.Reference);
            s.Note = Cut(s.Note);
        }

        private static string Cut(string s)
        {
            // Tabs and line breaks become spaces before trimming, so a note cannot break a TSV
            // row. A 250-character note keeps its first 200 characters.
            s = (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= MaxText ? s : s.Substring(0, MaxText);
        }

        // أحدث نهاية بين النشطة (DateTime.MinValue إن ما فيش تسوية).
        public static DateTime LastSettled(IEnumerable<TaxSettlement> all)
        {
            // Returns the latest end date, not the end of the settlement that starts last. A long
            // settlement that starts early can therefore set it.
            DateTime last = DateTime.MinValue;
            foreach (TaxSettlement s in Active(all))
                if (s.To > last) last = s.To;
            return last;
        }

        // الفجوات بين تسويتين متتاليتين (أيام لم يغطها أي مدى).
        public static List<KeyValuePair<DateTime, DateTime>> Gaps(IEnumerable<TaxSettlement> all)
        {
            List<KeyValuePair<DateTime, DateTime>> gaps =
                new List<KeyValuePair<DateTime, DateTime>>();
            // prev holds the latest end seen so far and only moves forward, so a settlement nested
            // inside an earlier one leaves it unchanged.
            DateTime prev = DateTime.MinValue;
            foreach (TaxSettlement s in Active(all))
            {
                // With settlements for 1–10 Mar and 15–20 Mar, the gap recorded is 11–14 Mar. A
                // settlement starting on 11 Mar leaves no gap. Days before the first settlement
                // and after the last are never reported as gaps.
                if (prev != DateTime.MinValue && s.From > prev.AddDays(1))
                    gaps.Add(new KeyValuePair<DateTime, DateTime>(
                        prev.AddDays(1), s.From.AddDays(-1)));
                if (s.To > prev) prev = s.To;
            }
            return gaps;
        }

        // ما تغيّر بعد كل تسوية في هذا المدى، يوماً يوماً، مقارنةً بلقطتها.
        // اليوم الغائب عن اللقطة يُعدّ أصفاراً.
        public static List<TaxDayChange> Changes(IEnumerable<TaxSettlement> all, TaxReport r)
        {
            List<TaxDayChange> changes = new List<TaxDayChange>();
            foreach (TaxSettlement s in Active(all))
            {
                if (!s.Overlaps(r.From, r.To)) continue;
                Dictionary<string, long[]> snap = s.SnapshotDays();
                // The walk covers only the overlap of the settlement and the report range: the
                // later of the two starts up to the earlier of the two ends.
                DateTime a = s.From > r.From ? s.From : r.From;
                DateTime b = s.To < r.To ? s.To : r.To;
                for (DateTime day = a; day <= b; day = day.AddDays(1))
                {
                    string key = TaxReport.DayKey(day);
                    long[] was;
                    if (!snap.TryGetValue(key, out was)) was = new long[4];
                    TaxTotals now;
                    // A day missing from the report leaves now null, and its figures count as
                    // zeros. A day missing from both the report and the snapshot therefore
                    // produces no change.
                    r.Days.TryGetValue(key, out now);
                    long nr = now == null ? 0 : now.Records;
                    long nt = now == null ? 0 : now.NetTotal;
                    long nv = now == null ? 0 : now.NetVat;
                    long ns = now == null ? 0 : now.NetService;
                    // A day is reported only when at least one of the four figures differs.
                    if (was[0] == nr && was[1] == nt && was[2] == nv && was[3] == ns)
                        continue;
                    TaxDayChange c = new TaxDayChange();
                    c.Day = key; c.SettlementId = s.Id;
                    c.WasRecords = was[0]; c.WasTotal = was[1];
                    c.WasVat = was[2]; c.WasService = was[3];
                    c.NowRecords = nr; c.NowTotal = nt;
                    c.NowVat = nv; c.NowService = ns;
                    changes.Add(c);
                }
            }
            return changes;
        }

        // حالة التوريد لمدى تقرير محسوب مسبقاً.
        public static TaxStatus Status(IEnumerable<TaxSettlement> all, TaxReport r, DateTime today)
        {
            TaxStatus st = new TaxStatus();
            foreach (TaxSettlement s in Active(all))
                if (s.Overlaps(r.From, r.To)) st.InRange.Add(s);
            st.Changes.AddRange(Changes(all, r));
            st.Gaps.AddRange(Gaps(all));
            st.LastSettled = LastSettled(all);
            // With no active settlement the unsettled dates stay at DateTime.MinValue. When the
            // last settlement ends today, UnsettledSince falls after UnsettledTo.
            if (st.AnySettled)
            {
                st.UnsettledSince = st.LastSettled.AddDays(1);
                st.UnsettledTo = today.Date;
            }
            // Each day in the report range is counted once, however many settlements cover it,
            // because the inner loop breaks at the first match. A report for 1–31 Mar with one
            // settlement for 1–10 Mar gives 10.
            for (DateTime day = r.From; day <= r.To; day = day.AddDays(1))
                foreach (TaxSettlement s in st.InRange)
                    if (s.Covers(day)) { st.SettledDaysInRange++; break; }
            return st;
        }

        // أرقام ما بعد آخر تسوية من تقرير محسوب لذلك المدى، كما حُسبت.
        public static void SetUnsettled(TaxStatus st, TaxReport since)
        {
            // A null report leaves the unsettled totals at zero.
            if (since == null) return;
            st.UnsettledVat = since.Total.NetVat;
            st.UnsettledService = since.Total.NetService;
            st.UnsettledReceipts = since.Total.Receipts;
        }

        // مشروع التسوية من مدى محسوب مسبقاً: يبدأ بعد آخر تسوية إن وقع ذلك داخل
        // المدى، وإلا من بداية المدى، ولا يتجاوز اليوم. المبلغ صافي الضريبة عن
        // الأيام المشمولة ولا يقل عن صفر.
        public static TaxSettlement Proposal(TaxReport r, TaxStatus st, DateTime today)
        {
            TaxSettlement s = new TaxSettlement();
            // The proposal starts from the whole report range, ends no later than today, and is
            // paid today.
            s.From = r.From;
            s.To = r.To > today.Date ? today.Date : r.To;
            s.PaidOn = today.Date;
            long vat = r.Total.NetVat;
            // Starts the day after the last settlement only when that day falls strictly after the
            // report start and no later than the capped end. For a report of 1–31 Mar, today 20
            // Mar and a last settlement ending 10 Mar, the proposal covers 11–20 Mar, and its
            // amount sums NetVat for those days only. Otherwise the report's total NetVat is used
            // as it is.
            if (st != null && st.AnySettled &&
                st.UnsettledSince > r.From && st.UnsettledSince <= s.To)
            {
                s.From = st.UnsettledSince;
                vat = 0;
                foreach (KeyValuePair<string, TaxTotals> kv in r.Days)
                {
                    DateTime day = Fmt.ParseDate(kv.Key);
                    if (day >= s.From && day <= s.To) vat += kv.Value.NetVat;
                }
            }
            // Keeps the range from being inverted, for example when the report starts after today.
            if (s.To < s.From) s.To = s.From;
            // Net VAT below zero gives an amount of 0.
            s.Amount = Math.Max(0, vat);
            return s;
        }

        // المدى من بعد آخر تسوية حتى اليوم، إن وُجدت تسوية ولم يكن المدى فارغاً.
        public static bool UnsettledRange(TaxStatus st, out DateTime from, out DateTime to)
        {
            // Both outputs are always assigned. The result is false when no settlement exists or
            // when the last settlement ends today, which puts from one day after to.
            from = st.UnsettledSince;
            to = st.UnsettledTo;
            return st.AnySettled && from <= to;
        }
    }
}
