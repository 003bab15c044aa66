/*
 * Procurement settings and the rules that judge purchase requests against them. ProcSettings is
 * built with FromJson, validated with Check before saving, and written back with ToJson under the
 * same keys. Its lookups RuleFor, TermsFor and BudgetFor fall back to defaults or wildcard
 * entries. ReqRules takes a loaded settings object: StepsNeeded turns a request total and branch
 * rule into an approval count, Budgets compares line totals per category with amounts already
 * committed, and CannotApprove checks a user against the approvals already recorded. ProcText
 * builds short display text from locale strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    /* ─── ตั้งค่าจัดซื้อ ─── */
    public sealed class ProcSettings
    {
        public bool On;
        public long QtyTol = 0;          // หน่วย milli
        public long PriceTol = 100;      // สตางค์
        public int TermsDays = 30;       // เพดานวันจ่าย
        public int WaitHours = 24;
        public int LateDays = 1;

        /// <summary>
        /// Keys are branches compared ordinally, so case matters; the "*" entry is the fallback
        /// RuleFor uses for branches without their own rule.
        /// </summary>
        public readonly Dictionary<string, ProcBranchRule> Rules =
            new Dictionary<string, ProcBranchRule>(StringComparer.Ordinal);
        public readonly List<string> Approvers = new List<string>();
        public readonly List<string> SecondApprovers = new List<string>();
        public readonly List<ProcBudget> Budgets = new List<ProcBudget>();
        public readonly Dictionary<string, int> SupplierTerms =
            new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Lookup goes to the exact branch first, then the "*" entry, then a fresh rule with both
        /// thresholds zero, which StepsNeeded maps to one approval step. A null or empty branch
        /// skips straight to "*".
        /// </summary>
        public ProcBranchRule RuleFor(string branch)
        {
            ProcBranchRule r;
            if (!string.IsNullOrEmpty(branch) && Rules.TryGetValue(branch, out r)) return r;
            if (Rules.TryGetValue("*", out r)) return r;
            return new ProcBranchRule();              // 0/0 = อนุมัติหนึ่งขั้นเสมอ
        }

        /// <summary>
        /// A supplier entry overrides the global TermsDays ceiling; null, empty or unlisted
        /// suppliers get TermsDays.
        /// </summary>
        public int TermsFor(string supplier)
        {
            int d;
            return !string.IsNullOrEmpty(supplier) && SupplierTerms.TryGetValue(supplier, out d)
                ? d : TermsDays;
        }

        /// <summary>
        /// Linear scan returning the first budget whose Cat equals cat ordinally, with a null cat
        /// compared as "". Check rejects duplicate categories, so in validated settings the first
        /// match is the only one. A null result means the category has no budget, and Budgets then
        /// skips it.
        /// </summary>
        public ProcBudget BudgetFor(string cat)       // หมวด * = งบรวมทุกหมวด
        {
            foreach (var b in Budgets)
                if (string.Equals(b.Cat, cat ?? "", StringComparison.Ordinal)) return b;
            return null;
        }

        /// <summary>
        /// Keys match those FromJson reads, so a round trip restores the same values; supplier
        /// terms are widened to long before writing.
        /// </summary>
        public string ToJson()
        {
            JsonObj o = JsonText.Obj();
            o.Set("on", On).Set("qty_tol", QtyTol).Set("price_tol", PriceTol)
             .Set("terms_days", TermsDays).Set("wait_hours", WaitHours).Set("late_days", LateDays);
            JsonObj rs = JsonText.Obj();
            foreach (var kv in Rules)
                rs.Set(kv.Key, JsonText.Obj().Set("auto_below", kv.Value.AutoBelow)
                    .Set("two_step_above", kv.Value.TwoStepAbove));
            o.Set("rules", rs);
            o.Set("approvers", new List<object>(Approvers))
             .Set("second_approvers", new List<object>(SecondApprovers));
            var bs = new List<object>();
            foreach (var b in Budgets)
                bs.Add(JsonText.Obj().Set("cat", b.Cat).Set("amount", b.Amount).Set("hard", b.Hard));
            o.Set("budgets", bs);
            JsonObj sp = JsonText.Obj();
            foreach (var kv in SupplierTerms) sp.Set(kv.Key, (long)kv.Value);
            o.Set("supplier_terms", sp);
            return o.ToString();
        }

        /// <summary>
        /// Empty, whitespace or unparseable text yields a default object rather than an error.
        /// Numeric fields that are absent keep their defaults because the current value is passed
        /// as the fallback.
        /// </summary>
        public static ProcSettings FromJson(string text)
        {
            ProcSettings s = new ProcSettings();
            if (string.IsNullOrWhiteSpace(text)) return s;
            object root;
            try { root = JsonText.Parse(text); }
            catch (FormatException) { return s; }    // อ่านไม่ได้ ใช้ค่าเริ่มต้นทั้งชุด

            s.On = JsonText.Bool(root, "on");
            s.QtyTol = JsonText.Long(root, "qty_tol", s.QtyTol);
            s.PriceTol = JsonText.Long(root, "price_tol", s.PriceTol);
            s.TermsDays = JsonText.Int(root, "terms_days", s.TermsDays);
            s.WaitHours = JsonText.Int(root, "wait_hours", s.WaitHours);
            s.LateDays = JsonText.Int(root, "late_days", s.LateDays);

            var rs = JsonText.Obj(root, "rules");
            if (rs != null)
                foreach (var kv in rs)
                    s.Rules[kv.Key] = new ProcBranchRule
                    {
                        AutoBelow = JsonText.Long(kv.Value, "auto_below"),
                        TwoStepAbove = JsonText.Long(kv.Value, "two_step_above"),
                    };
            var ap = JsonText.Arr(root, "approvers");
            if (ap != null)
                foreach (object o in ap) { string u = o as string; if (u != null && u.Length > 0) s.Approvers.Add(u); }
            ap = JsonText.Arr(root, "second_approvers");
            if (ap != null)
                foreach (object o in ap) { string u = o as string; if (u != null && u.Length > 0) s.SecondApprovers.Add(u); }
            var bs = JsonText.Arr(root, "budgets");
            if (bs != null)
                foreach (object o in bs)
                    s.Budgets.Add(new ProcBudget
                    {
                        Cat = JsonText.Str(o, "cat"),
                        Amount = JsonText.Long(o, "amount"),
                        Hard = JsonText.Bool(o, "hard"),
                    });
            var sp = JsonText.Obj(root, "supplier_terms");
            if (sp != null)
                foreach (var kv in sp)
                {
                    // Values that arrive as long are taken directly; any other value is converted
                    // to its invariant string and parsed, e.g. "45" becomes 45, and an entry that
                    // cannot parse is dropped.
                    long d;
                    if (kv.Value is long) d = (long)kv.Value;
                    else if (!long.TryParse(Convert.ToString(kv.Value, CultureInfo.InvariantCulture),
                             out d)) continue;           // ค่าเพี้ยน ข้ามไป
                    s.SupplierTerms[kv.Key] = (int)d;
                }
            return s;
        }

        /* ตรวจค่าก่อนบันทึก — "" = ผ่าน */
        public string Check()
        {
            // Returns the code of the first failing group, so one call reports one problem.
            // Allowed ranges: tolerances 0–5000, terms 0–365 days, wait 0–720 hours, late 0–60
            // days.
            if (QtyTol < 0 || QtyTol > 5000 || PriceTol < 0 || PriceTol > 5000) return "tolerance";
            if (TermsDays < 0 || TermsDays > 365 || WaitHours < 0 || WaitHours > 720
                || LateDays < 0 || LateDays > 60) return "days";
            foreach (var kv in SupplierTerms)
                if (kv.Value < 0 || kv.Value > 365) return "days";
            foreach (var r in Rules.Values)
            {
                if (r.AutoBelow < 0 || r.TwoStepAbove < 0) return "threshold";
                // With both thresholds set, the auto range must sit strictly below the two-step
                // range; AutoBelow 5000 with TwoStepAbove 5000 fails. TwoStepAbove 0 means no
                // second step, so any non-negative AutoBelow passes.
                if (r.TwoStepAbove > 0 && r.AutoBelow >= r.TwoStepAbove) return "threshold";
            }
            if (Budgets.Count > 60 || Approvers.Count > 20 || SecondApprovers.Count > 20)
                return "too_many";
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var b in Budgets)
            {
                // Each budget needs a positive amount, a non-blank category and a category not
                // seen before; duplicates are compared ordinally on the untrimmed Cat, so "A" and
                // "A " count as different.
                if (b.Amount <= 0 || (b.Cat ?? "").Trim().Length == 0 || !seen.Add(b.Cat)) return "budget";
            }
            return "";
        }
    }

    /* ─── งบคงเหลือของหมวด ─── */
    public sealed class BudgetCheck
    {
        public string Cat = "";
        public long Budget;          // 0 = ไม่เช็ก
        public long Committed;       // ยอดที่ผูกไว้แล้ว
        public long Adding;          // ยอดของรายการนี้
        public bool Hard;
        /// <summary>
        /// Budget 0 disables the check. Example: Budget 1400, Committed 1000, Adding 500 gives 1500
        /// &gt; 1400, so Over is true; a sum of exactly 1400 is not over.
        /// </summary>
        public bool Over { get { return Budget > 0 && Committed + Adding > Budget; } }
    }

    public static class ReqRules
    {
        /* ตัดสินว่าใบนี้ต้องกี่ขั้น */
        public static int StepsNeeded(long total, ProcBranchRule rule, bool hardBudgetPassed)
        {
            // A true flag forces two steps before either threshold is looked at.
            if (hardBudgetPassed) return 2;          // เกินงบแข็ง ต้อง 2 ขั้น
            if (rule == null) return 1;
            // Example with AutoBelow 5000 and TwoStepAbove 50000: a total of 60000 needs 2 steps,
            // 20000 needs 1, and 3000 needs 0. A zero threshold disables its side, and the
            // two-step test is checked before the auto test.
            if (rule.TwoStepAbove > 0 && total > rule.TwoStepAbove) return 2;
            if (rule.AutoBelow > 0 && total <= rule.AutoBelow) return 0;
            return 1;
        }

        /* เช็กงบตามหมวด — แยกตามหมวดของรายการ; * = รวมทุกหมวด
           committedByCat: ยอดที่ผูกไว้แล้วของแต่ละหมวด */
        public static List<BudgetCheck> Budgets(ProcSettings s, IEnumerable<ReqLine> lines,
            IDictionary<string, long> committedByCat)
        {
            // Line totals are summed per category, with a null Cat counted as "". Lines whose Cat
            // is "*" sum into their own bucket, get no per-category check, but still count toward
            // the "*" total.
            Dictionary<string, long> sum = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (ReqLine l in lines)
            {
                long cur; sum.TryGetValue(l.Cat ?? "", out cur);
                sum[l.Cat ?? ""] = cur + l.Total;
            }
            List<BudgetCheck> outp = new List<BudgetCheck>();
            foreach (var kv in sum)
            {
                // Categories without a configured budget produce no BudgetCheck at all, so callers
                // see only budgeted categories plus "*".
                ProcBudget b = s == null || kv.Key == "*" ? null : s.BudgetFor(kv.Key);
                if (b == null) continue;
                long comm = 0;
                if (committedByCat != null) committedByCat.TryGetValue(kv.Key, out comm);
                outp.Add(new BudgetCheck { Cat = kv.Key, Budget = b.Amount, Committed = comm,
                    Adding = kv.Value, Hard = b.Hard });
            }
            // The "*" budget compares the sum of every line against the sum of every committed
            // value in committedByCat, whatever the category.
            ProcBudget star = s == null ? null : s.BudgetFor("*");
            if (star != null)
            {
                long tot = 0, comm = 0;
                foreach (long v in sum.Values) tot += v;
                if (committedByCat != null) foreach (long v in committedByCat.Values) comm += v;
                outp.Add(new BudgetCheck { Cat = "*", Budget = star.Amount, Committed = comm,
                    Adding = tot, Hard = star.Hard });
            }
            // Ordinal sort gives a fixed display order; "*" sorts before categories that start
            // with a letter or digit.
            outp.Sort(delegate(BudgetCheck x, BudgetCheck y) { return string.CompareOrdinal(x.Cat, y.Cat); });
            return outp;
        }

        /* อนุมัติได้ไหม — "" = ได้
           done = คำสั่งอนุมัติที่ทำแล้ว เรียงตามลำดับ ไม่รวมครั้งนี้ */
        public static string CannotApprove(ProcSettings s, int stepsNeeded,
            IList<ReqDecision> done, string requester, string userId,
            bool isOwner, bool isManager, bool hasRight)
        {
            // Only approving decisions advance the step, and the step being taken is one past
            // their count. Example: done holds one approve and one reject, so step is 2; with
            // stepsNeeded 1 this returns "state".
            int appr = done == null ? 0 : CountApprovals(done);
            int step = appr + 1;
            if (stepsNeeded <= 0 || step > stepsNeeded) return "state";
            // A user who has already approved cannot take a later step, so a two-step request
            // needs two different approvers.
            if (done != null)
                foreach (ReqDecision d in done)
                    if (d.Approve && d.By == userId) return "twice";

            /* คนขอห้ามอนุมัติ "เอง" — ยกเว้นเจ้าของ เมื่อใบต้องอนุมัติขั้นเดียว */
            if (userId == requester && !(isOwner && stepsNeeded == 1)) return "own";

            // Step 1 draws on Approvers and step 2 on SecondApprovers.
            List<string> list = step == 1 ? s.Approvers : s.SecondApprovers;
            if (list.Count > 0)                                   // ผู้อนุมัติคนละชุด
            {
                // A non-empty list is exclusive: only listed users pass, except that the owner may
                // still take step 2. The right and manager flags are not consulted on this path.
                if (!list.Contains(userId) && !(isOwner && step == 2)) return "not_listed";
                return "";
            }
            // With no list, step 1 accepts anyone holding the right or any manager, while step 2
            // requires a manager.
            if (step == 1)
            {
                if (!(hasRight || isManager)) return "right";
                return "";
            }
            if (!isManager) return "right";                       // ขั้น 2 ไม่มีรายชื่อ = ผู้จัดการ
            return "";
        }

        /// <summary>
        /// Counts approving decisions only; a null list gives 0.
        /// </summary>
        public static int CountApprovals(IList<ReqDecision> done)
        {
            int n = 0;
            if (done != null) foreach (ReqDecision d in done) if (d.Approve) n++;
            return n;
        }

        /* แยกต่อ supplier — ถ้าไม่แยก หรือรายการไม่ระบุ supplier จะไปอยู่ที่ fallback */
        public static Dictionary<string, List<ReqLine>> Split(IList<ReqLine> lines, bool split,
            string fallback)
        {
            // The grouping key is the line's supplier when split is on and the supplier is set;
            // otherwise it is fallback, with a null fallback becoming "". With split off every
            // line lands in one group, and lines keep their input order inside each group.
            Dictionary<string, List<ReqLine>> g = new Dictionary<string, List<ReqLine>>(
                StringComparer.Ordinal);
            foreach (ReqLine l in lines)
            {
                string key = split && !string.IsNullOrEmpty(l.Supplier) ? l.Supplier : (fallback ?? "");
                List<ReqLine> b;
                if (!g.TryGetValue(key, out b)) g[key] = b = new List<ReqLine>();
                b.Add(l);
            }
            return g;
        }

        /* เลขเอกสาร */
        public static string Number(long no) { return "PR-" + no.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Invariant culture keeps the digits ASCII under any thread culture, e.g. 42 gives
        /// "RFQ-42".
        /// </summary>
        public static string RfqNumber(long no) { return "RFQ-" + no.ToString(CultureInfo.InvariantCulture); }
        public static string GrnNumber(long no) { return "GRN-" + no.ToString(CultureInfo.InvariantCulture); }
        public static string InvoiceNumber(long no) { return "SI-" + no.ToString(CultureInfo.InvariantCulture); }

        public static string Clean(string text, int max) { return ReceiptRequestRules.Clean(text, max); }
    }

    /* ─── ข้อความอ่านง่าย ─── */
    public static class ProcText
    {
        /// <summary>
        /// Splits a comma-separated string, trims each part, and drops blanks and values absent
        /// from MatchKinds.All. Each remaining kind is passed as "proc_mk_" plus the kind to the
        /// locale strings' T, and the results are joined with ", ". A null kinds gives "".
        /// </summary>
        public static string Kinds(string kinds, string locale)
        {
            LocaleStrings s = L.For(locale);
            List<string> xs = new List<string>();
            foreach (string p in (kinds ?? "").Split(','))
            {
                string k = p.Trim();
                if (k.Length == 0 || Array.IndexOf(MatchKinds.All, k) < 0) continue;
                xs.Add(s.T("proc_mk_" + k));
            }
            return string.Join(", ", xs.ToArray());
        }

        /* ไฮไลท์หน้าแรก — แสดงถ้ามี ≥1; "" = ไม่มีอะไร */
        public static string Daily(int waiting, int exceptions, int late, string locale)
        {
            // Returns "" when all counts are zero or negative; the same > 0 tests below drop each
            // non-positive count from the list.
            if (waiting <= 0 && exceptions <= 0 && late <= 0) return "";
            LocaleStrings s = L.For(locale);
            StringBuilder sb = new StringBuilder(s.T("proc_daily_title"));
            List<string> xs = new List<string>();
            if (waiting > 0) xs.Add(s.T("proc_daily_waiting", waiting));
            if (exceptions > 0) xs.Add(s.T("proc_daily_exceptions", exceptions));
            if (late > 0) xs.Add(s.T("proc_daily_late", late));
            // Output is the title, a space, then the parts joined by " · "; waiting 3 and late 1
            // give the title followed by the waiting and late texts only.
            sb.Append(' ').Append(string.Join(" · ", xs.ToArray()));
            return sb.ToString();
        }
    }
}
