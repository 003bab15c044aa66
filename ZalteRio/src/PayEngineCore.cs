/*
 * Holds the data model for a payroll run and its JSON round trip. A PayLine keeps one worker's raw
 * earnings and deduction components, plus lists of adjustments, retro amounts and repayments. On
 * every read it derives Gross, Deductions, Net and the cash/bank split from them. An HrRun groups
 * lines under a header with a status and kind, sums its totals from the lines, and loads from one
 * JSON object per text line; ParseLines keeps the latest record for each Id unless a final one is
 * already held. PayInput and RunPostings are plain carriers for a run's inputs and its expense and
 * entry results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// One worker's pay record in a run. Amounts are whole long values combined by the read-only
    /// properties below. Nothing derived is cached, so changing a component or a list entry changes
    /// every total on the next read.
    /// </summary>
    public sealed class PayLine
    {
        // ---- identity --------------------------------------------------
        public string Staff = "";
        public string Name = "";
        public string Title = "";     public string EmpType = "full";
        /// <summary>
        /// PayMethod decides the split in CashAmount: only "cash" and "mixed" move money to cash,
        /// and any other value leaves the whole payable amount in BankAmount. On load, Basis is
        /// replaced by "monthly" unless PayBasis.Known accepts it.
        /// </summary>
        public string PayMethod = "bank"; public string Basis = "monthly";
        // Bank routing snapshot.
        public string Iban = ""; public string Account = "";
        public string Bank = "";  public string WpsId = "";
        public string WpsRouting = "";
        // ---- period ----------------------------------------------------
        public int PeriodDays = 0;          public int EmployedDays = 0;
        // ---- earnings components ---------------------------------------
        public long Basic = 0;    public long Housing = 0;
        public long Transport = 0; public long Other = 0;
        public long HoursPay = 0;  public long Overtime = 0;
        public long Commission = 0;
        public long DaysPay = 0;
        public long PiecePay = 0;
        /// <summary>
        /// Units is a decimal, but Get truncates it to a long and Set stores a clamped long.
        /// Fractional units therefore survive only through direct assignment or JSON.
        /// </summary>
        public decimal Units = 0;
        // Total working days actually worked in the period.
        public int DaysWorked = 0;
        /// <summary>
        /// Tips counts both in Gross and in the Variable share of Net.
        /// </summary>
        public long Tips = 0;
        // ---- deductions ------------------------------------------------
        public long Unpaid = 0;   public long Absent = 0;
        public long Late = 0;     public long Advance = 0;
        public long Loan = 0;
        /// <summary>
        /// SiEmp, Tax and StatOther together make up StatutoryEmp. Only SiEmp ("si") and Tax
        /// ("tax") can be reached through Get and Set; StatOther cannot.
        /// </summary>
        public long SiEmp = 0;    public long Tax = 0;
        public long StatOther = 0;  // other statutory EMPLOYEE lines
        /// <summary>
        /// UnpaidDays is stored and round-tripped but takes no part in any total computed here.
        /// </summary>
        public decimal UnpaidDays = 0;
        // The amount handed out in cash on a PayMethod "mixed" line.
        public long CashPart = 0;
        /// <summary>
        /// Written to JSON only when true.
        /// </summary>
        public bool Settlement = false;
        // ---- time & attendance basis -----------------------------------
        public int WorkedMin = 0;   public int OtMin = 0;
        public int RestMin = 0;     public int AbsentDays = 0;
        public int LateMin = 0;
        /// <summary>
        /// The rates keep full decimal precision in memory but are rounded to four places when
        /// written, so a reloaded line can differ from the one saved in the fifth place.
        /// </summary>
        public decimal HourRate = 0;  public decimal DayRate = 0;
        // ---- earnings & satellite ledger -------------------------------
        // Retroactive pay is not a field: it is the RetroPlus / RetroMinus
        // lines folded into Gross / Deductions.
        public long Reimbursement = 0;
        /// <summary>
        /// On load, null and empty claim entries are dropped.
        /// </summary>
        public readonly List<string> Claims =
            new List<string>();
        /// <summary>
        /// Loans and Repays both hold RepayPart entries but are stored under separate keys. Neither
        /// list feeds a total directly; only the Loan field enters Deductions.
        /// </summary>
        public readonly List<RepayPart> Loans =
            new List<RepayPart>();
        /// <summary>
        /// Each retro's sign chooses its side: positive amounts go to RetroPlus in Gross, negative
        /// ones to RetroMinus in Deductions, and zero amounts to neither.
        /// </summary>
        public readonly List<PayRetro> Retros =
            new List<PayRetro>();
        public readonly List<RepayPart> Repays =
            new List<RepayPart>();
        /// <summary>
        /// Adjusts feed Additions (IsAddition true) into Gross and OtherDeductions (IsAddition
        /// false) into Deductions. Encashed is a further view over these same entries.
        /// </summary>
        public readonly List<PayAdjust> Adjusts =
            new List<PayAdjust>();
        /// <summary>
        /// Edits are kept and round-tripped only; no total reads them.
        /// </summary>
        public readonly List<PayEdit> Edits =
            new List<PayEdit>();
        /// <summary>
        /// Warnings are round-tripped as plain strings, and every entry is kept on load.
        /// </summary>
        public readonly List<string> Warnings =
            new List<string>();
        // ---- audit -----------------------------------------------------
        public Statutory Stat;
        /// <summary>
        /// A second adjustment list with the same addition/deduction split as Adjusts. It is
        /// reported separately as item_allow and item_ded and enters Gross and Deductions alongside
        /// Adjusts.
        /// </summary>
        public readonly List<PayAdjust> Items =
            new List<PayAdjust>();

        /// <summary>
        /// Sums the Adjusts with IsAddition set, while OtherDeductions sums the rest, so each
        /// adjustment lands on one side only.
        /// </summary>
        public long Additions
        {
            get { long s = 0; foreach (PayAdjust a in Adjusts) if (a.IsAddition) s += a.Amount; return s; }
        }
        public long OtherDeductions
        {
            get { long s = 0; foreach (PayAdjust a in Adjusts) if (!a.IsAddition) s += a.Amount; return s; }
        }
        public long ItemAllowances
        {
            get { long s = 0; foreach (PayAdjust a in Items) if (a.IsAddition) s += a.Amount; return s; }
        }
        public long ItemDeductions
        {
            get { long s = 0; foreach (PayAdjust a in Items) if (!a.IsAddition) s += a.Amount; return s; }
        }
        public long RetroPlus
        {
            get { long s = 0; foreach (PayRetro r in Retros) if (r.Amount > 0) s += r.Amount; return s; }
        }
        /// <summary>
        /// Negating each negative amount keeps both sums non-negative. For example, retros of +300,
        /// -120 and 0 give RetroPlus 300 and RetroMinus 120, which moves Net by +180.
        /// </summary>
        public long RetroMinus
        {
            get { long s = 0; foreach (PayRetro r in Retros) if (r.Amount < 0) s -= r.Amount; return s; }
        }
        /// <summary>
        /// All earnings components plus item allowances, additions and positive retro amounts.
        /// Reimbursement is left out here and added only in Net, so it raises take-home pay without
        /// entering Gross.
        /// </summary>
        public long Gross
        {
            get
            {
                return Basic + Housing + Transport + Other + HoursPay +
                       DaysPay + PiecePay + Overtime + Commission +
                       Tips + ItemAllowances + Additions + RetroPlus;
            }
        }
        public long StatutoryEmp { get { return SiEmp + Tax + StatOther; } }
        /// <summary>
        /// Reads 0 while Stat is null, which is the case for a loaded line whose JSON had no "stat"
        /// key.
        /// </summary>
        public long EmployerCost
        {
            get { return Stat != null ? Stat.EmployerTotal : 0; }
        }
        /// <summary>
        /// Advances, loans, statutory employee lines, item deductions, other adjustments and
        /// negative retro amounts all reduce pay here. No component is capped against Gross.
        /// </summary>
        public long Deductions
        {
            get
            {
                return Unpaid + Absent + Late + Advance + Loan + StatutoryEmp +
                       ItemDeductions + OtherDeductions + RetroMinus;
            }
        }
        /// <summary>
        /// Net is not floored, so deductions above gross give a negative value; CashAmount,
        /// BankAmount, Variable and Fixed all clamp it at zero. For example, gross 5000, deductions
        /// 5400 and reimbursement 100 give Net -300 and nothing to pay out.
        /// </summary>
        public long Net { get { return Gross - Deductions + Reimbursement; } }
        // Cash pays out whole, Mixed carries the CashPart cut, Bank holds back.
        public long CashAmount
        {
            get
            {
                // A mixed line's cash is CashPart capped at Net and floored at zero. With CashPart
                // 1200: Net 5000 gives 1200 cash, Net 800 gives 800, and Net -50 gives 0.
                if (PayMethod == "cash") return Math.Max(0L, Net);
                if (PayMethod == "mixed") return Math.Max(0L, Math.Min(Net, CashPart));
                return 0;
            }
        }
        /// <summary>
        /// Whatever part of a non-negative Net is not paid in cash, so CashAmount plus BankAmount
        /// equals max(0, Net) for every PayMethod. A mixed line with Net 5000 and CashPart 1200
        /// leaves 3800 for the bank.
        /// </summary>
        public long BankAmount { get { return Math.Max(0L, Net) - CashAmount; } }
        // Overtime, commission, tips and additions, capped at net.
        public long Variable
        {
            // Example: Net 4000 with overtime 500, commission 700, no tips and additions 300 gives
            // Variable 1500 and Fixed 2500. If those four summed to 6000, Variable would stop at
            // 4000 and Fixed would be 0.
            get { return Math.Max(0L, Math.Min(Net, Overtime + Commission + Tips + Additions)); }
        }
        public long Fixed { get { return Math.Max(0L, Net - Variable); } }
        /// <summary>
        /// Picks Adjusts whose Kind is "encash", whatever their IsAddition. These amounts are
        /// already counted in Additions or OtherDeductions, so adding Encashed to Gross as well
        /// would count them twice.
        /// </summary>
        public long Encashed
        {
            get { long s = 0; foreach (PayAdjust a in Adjusts) if (a.Kind == "encash") s += a.Amount; return s; }
        }

        // ---- named-field access -----------------------------------------
        public static readonly string[] EditableFields = new string[] {
            "basic", "housing", "transport", "other", "hours_pay",
            "days_pay", "piece_pay", "units", "overtime", "commission",
            "tips", "unpaid", "absent", "late", "advance", "loan",
            "si", "tax" };
        /// <summary>
        /// Reads a component by its JSON key; the accepted names match EditableFields one for one.
        /// Any other name, including "stat_other" or a misspelling, returns 0 rather than failing.
        /// "units" is truncated toward zero, so 2.75 reads as 2.
        /// </summary>
        public long Get(string field)
        {
            switch (field)
            {
                case "basic": return Basic;
                case "housing": return Housing;
                case "transport": return Transport;
                case "other": return Other;
                case "hours_pay": return HoursPay;
                case "days_pay": return DaysPay;
                case "piece_pay": return PiecePay;
                case "units": return (long)Units;
                case "overtime": return Overtime;
                case "commission": return Commission;
                case "tips": return Tips;
                case "unpaid": return Unpaid;
                case "absent": return Absent;
                case "late": return Late;
                case "advance": return Advance;
                case "loan": return Loan;
                case "si": return SiEmp;
                case "tax": return Tax;
            }
            return 0;
        }
        // Clamped at zero everywhere.
        public void Set(string field, long v)
        {
            // Negative values become 0 before the switch, so Set("late", -50) stores 0 and a
            // deduction field can never hold a credit. A name outside the switch is ignored
            // without error.
            v = Math.Max(0L, v);
            switch (field)
            {
                case "basic": Basic = v; break;
                case "housing": Housing = v; break;
                case "transport": Transport = v; break;
                case "other": Other = v; break;
                case "hours_pay": HoursPay = v; break;
                case "days_pay": DaysPay = v; break;
                case "piece_pay": PiecePay = v; break;
                // Assigned from the long, so an edit through Set always leaves a whole number of
                // units.
                case "units": Units = v; break;
                case "overtime": Overtime = v; break;
                case "commission": Commission = v; break;
                case "tips": Tips = v; break;
                case "unpaid": Unpaid = v; break;
                case "absent": Absent = v; break;
                case "late": Late = v; break;
                case "advance": Advance = v; break;
                case "loan": Loan = v; break;
                case "si": SiEmp = v; break;
                case "tax": Tax = v; break;
            }
        }

        /// <summary>
        /// Writes the raw components and, next to them, every derived total as computed at call
        /// time. FromJson reads back only the raw parts. Changing gross, net, cash, fixed or the
        /// other totals in stored text therefore has no effect on reload.
        /// </summary>
        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj()
                .Set("staff", Staff).Set("name", Name).Set("title", Title)
                .Set("type", EmpType).Set("pay_method", PayMethod)
                .Set("iban", Iban).Set("account", Account)
                .Set("bank", Bank).Set("wps_id", WpsId)
                .Set("wps_routing", WpsRouting)
                .Set("period_days", PeriodDays)
                .Set("employed_days", EmployedDays)
                .Set("basic", Basic).Set("housing", Housing)
                .Set("transport", Transport).Set("other", Other)
                .Set("hours_pay", HoursPay).Set("overtime", Overtime)
                .Set("commission", Commission)
                .Set("worked_min", WorkedMin).Set("ot_min", OtMin)
                .Set("rest_min", RestMin).Set("absent_days", AbsentDays)
                .Set("late_min", LateMin)
                .Set("unpaid_days", UnpaidDays)
                .Set("unpaid", Unpaid).Set("absent", Absent)
                .Set("late", Late).Set("advance", Advance)
                .Set("hour_rate", Math.Round(HourRate, 4))
                .Set("day_rate", Math.Round(DayRate, 4))
                .Set("additions", Additions)
                .Set("other_deductions", OtherDeductions)
                .Set("gross", Gross).Set("deductions", Deductions)
                .Set("net", Net).Set("fixed", Fixed).Set("variable", Variable)
                .Set("basis", Basis)
                .Set("days_pay", DaysPay).Set("piece_pay", PiecePay)
                .Set("units", Units).Set("days_worked", DaysWorked)
                .Set("tips", Tips)
                .Set("reimbursement", Reimbursement)
                .Set("claims", new List<object>(Claims))
                .Set("loan", Loan)
                .Set("si", SiEmp).Set("tax", Tax)
                .Set("stat_other", StatOther)
                .Set("employer_cost", EmployerCost)
                .Set("item_allow", ItemAllowances)
                .Set("item_ded", ItemDeductions)
                .Set("retro_plus", RetroPlus)
                .Set("retro_minus", RetroMinus)
                .Set("cash", CashAmount)
                .Set("bank_amount", BankAmount);
            // These two keys are written only when CashPart is positive or Settlement is true;
            // other lines carry neither key.
            if (CashPart > 0) o.Set("cash_part", CashPart);
            if (Settlement) o.Set("settlement", true);
            // Nested only when present; FromJson reads it back only if the "stat" key exists.
            if (Stat != null) o.Set("stat", Stat.ToJson());
            // Every list is written even when empty, so each array key is always present in the
            // output.
            var items = new List<object>();
            foreach (PayAdjust a in Items) items.Add(a.ToJson());
            o.Set("items", items);
            var loans = new List<object>();
            foreach (RepayPart l in Loans) loans.Add(l.ToJson());
            o.Set("loans", loans);
            var retros = new List<object>();
            foreach (PayRetro r in Retros) retros.Add(r.ToJson());
            o.Set("retros", retros);
            var repays = new List<object>();
            foreach (RepayPart l in Repays) repays.Add(l.ToJson());
            o.Set("repays", repays);
            var adjusts = new List<object>();
            foreach (PayAdjust a in Adjusts) adjusts.Add(a.ToJson());
            o.Set("adjusts", adjusts);
            var edits = new List<object>();
            foreach (PayEdit e in Edits) edits.Add(e.ToJson());
            o.Set("edits", edits);
            // ConvertAll boxes each warning as an object, so this list has the same List<object>
            // form as every other array here.
            o.Set("warnings", new List<object>(Warnings.ConvertAll(delegate(string w) { return (object)w; })));
            return o;
        }

        // The computed totals are not read back: they are derived again.
        public static PayLine FromJson(object o)
        {
            // A null input yields null rather than an empty line.
            if (o == null) return null;
            PayLine l = new PayLine();
            l.Staff = JsonText.Str(o, "staff"); l.Name = JsonText.Str(o, "name");
            l.Title = JsonText.Str(o, "title"); l.EmpType = JsonText.Str(o, "type", "full");
            l.PayMethod = JsonText.Str(o, "pay_method", "bank");
            l.Iban = JsonText.Str(o, "iban"); l.Account = JsonText.Str(o, "account");
            l.Bank = JsonText.Str(o, "bank");
            l.WpsId = JsonText.Str(o, "wps_id"); l.WpsRouting = JsonText.Str(o, "wps_routing");
            l.PeriodDays = JsonText.Int(o, "period_days", 0);
            l.EmployedDays = JsonText.Int(o, "employed_days", 0);
            l.Basic = JsonText.Long(o, "basic"); l.Housing = JsonText.Long(o, "housing");
            l.Transport = JsonText.Long(o, "transport"); l.Other = JsonText.Long(o, "other");
            l.HoursPay = JsonText.Long(o, "hours_pay"); l.Overtime = JsonText.Long(o, "overtime");
            l.Commission = JsonText.Long(o, "commission");
            l.WorkedMin = JsonText.Int(o, "worked_min", 0);
            l.OtMin = JsonText.Int(o, "ot_min", 0);
            l.RestMin = JsonText.Int(o, "rest_min", 0);
            l.AbsentDays = JsonText.Int(o, "absent_days", 0);
            l.LateMin = JsonText.Int(o, "late_min", 0);
            l.UnpaidDays = JsonText.Dec(o, "unpaid_days");
            l.Unpaid = JsonText.Long(o, "unpaid"); l.Absent = JsonText.Long(o, "absent");
            l.Late = JsonText.Long(o, "late"); l.Advance = JsonText.Long(o, "advance");
            l.HourRate = JsonText.Dec(o, "hour_rate"); l.DayRate = JsonText.Dec(o, "day_rate");
            // The stored basis string is kept only if PayBasis.Known accepts it; any other value
            // becomes "monthly".
            l.Basis = PayBasis.Known(JsonText.Str(o, "basis"))
                ? JsonText.Str(o, "basis") : "monthly";
            l.DaysPay = JsonText.Long(o, "days_pay");
            l.PiecePay = JsonText.Long(o, "piece_pay");
            l.Units = JsonText.Dec(o, "units");
            l.DaysWorked = JsonText.Int(o, "days_worked", 0);
            l.Tips = JsonText.Long(o, "tips");
            l.Reimbursement = JsonText.Long(o, "reimbursement");
            l.Loan = JsonText.Long(o, "loan");
            l.SiEmp = JsonText.Long(o, "si"); l.Tax = JsonText.Long(o, "tax");
            l.StatOther = JsonText.Long(o, "stat_other");
            l.CashPart = JsonText.Long(o, "cash_part");
            l.Settlement = JsonText.Bool(o, "settlement");
            // The staff check runs after the scalar reads but before any list is loaded.
            // HrRun.FromJson skips null results, so a line without a staff id drops out of its
            // run.
            if (l.Staff.Length == 0) return null;

            // Without the key, Stat stays null and EmployerCost reads 0.
            if (JsonText.Has(o, "stat"))
            {
                l.Stat = Statutory.FromJson(JsonText.Obj(o, "stat"));
            }
            // An entry that its own FromJson turns into null is skipped. One unreadable item
            // therefore loses only itself, not the whole line; the same holds for every list
            // below.
            foreach (object jItem in JsonText.Arr(o, "items"))
            {
                PayAdjust a = PayAdjust.FromJson(jItem);
                if (a != null) l.Items.Add(a);
            }
            foreach (object jClaim in JsonText.Arr(o, "claims"))
            {
                string c = jClaim == null ? "" : jClaim.ToString();
                if (c.Length > 0) l.Claims.Add(c);
            }
            foreach (object jLn in JsonText.Arr(o, "loans"))
            {
                RepayPart ln = RepayPart.FromJson(jLn);
                if (ln != null) l.Loans.Add(ln);
            }
            foreach (object jRt in JsonText.Arr(o, "retros"))
            {
                PayRetro rt = PayRetro.FromJson(jRt);
                if (rt != null) l.Retros.Add(rt);
            }
            foreach (object jRp in JsonText.Arr(o, "repays"))
            {
                RepayPart rp = RepayPart.FromJson(jRp);
                if (rp != null) l.Repays.Add(rp);
            }
            foreach (object jAd in JsonText.Arr(o, "adjusts"))
            {
                PayAdjust a = PayAdjust.FromJson(jAd);
                if (a != null) l.Adjusts.Add(a);
            }
            foreach (object jEdit in JsonText.Arr(o, "edits"))
            {
                PayEdit e = PayEdit.FromJson(jEdit);
                if (e != null) l.Edits.Add(e);
            }
            foreach (object w in JsonText.Arr(o, "warnings"))
            {
                // Each warning is converted with the invariant culture, and none is filtered out.
                l.Warnings.Add(Convert.ToString(w, CultureInfo.InvariantCulture));
            }
            return l;
        }
    }
    // =========================================================================
    //  The run
    // =========================================================================
    public sealed class HrRun
    {
        // ---- statuses --------------------------------------------------
        public const string Draft = "draft";
        /// <summary>
        /// Draft, Reviewed, Approved and Final are the only statuses FromJson keeps; any other
        /// stored value becomes Draft.
        /// </summary>
        public const string Reviewed = "reviewed";
        public const string Approved = "approved";
        public const string Final = "final";
        // ---- kinds -----------------------------------------------------
        public const string KindPayroll = "payroll";
        /// <summary>
        /// On load, any kind other than exactly "settlement" becomes KindPayroll.
        /// </summary>
        public const string KindSettlement = "settlement";

        /// <summary>
        /// Must be non-empty for FromJson to accept the run; it is also the key ParseLines merges
        /// records on.
        /// </summary>
        public string Id = "";
        public string Branch = "main";
        public string From = "";
        public string To = "";
        public string Status = HrRun.Draft;
        public string Currency = "";
        public string Country = "EG";
        public readonly List<PayLine> Lines = new List<PayLine>();
        public string CreatedBy = "";
        public string CreatedAt = "";
        public string FinalBy = "";
        public string FinalAt = "";
        public string PayDate = "";
        /// <summary>
        /// Stored under the JSON key "expense", not "expense_ref".
        /// </summary>
        public string ExpenseRef = "";
        // "payroll" or "settlement".
        public string Kind = HrRun.KindPayroll;
        /// <summary>
        /// On load, the stored cycle is passed through HrKeys.Cut with 10.
        /// </summary>
        public string Cycle = "";
        public string ReviewedBy = "";
        public string ReviewedAt = "";
        public string ApprovedBy = "";
        public string ApprovedAt = "";
        // ---- amendment state -------------------------------------------
        public bool Corrected = false;
        public bool Journal = false;
        /// <summary>
        /// Written only when non-empty; on load, null notes are skipped.
        /// </summary>
        public readonly List<HrNote> Reopened = new List<HrNote>();

        /// <summary>
        /// Stays null unless the stored run has a "settle" key.
        /// </summary>
        public SettleResult Settle = null;

        // ---- derived dates ---------------------------------------------
        public DateTime FromDay { get { return HrKeys.ParseDay(From); } }
        /// <summary>
        /// Both days are parsed from the strings on every read. FromJson rejects the run if either
        /// one comes back as DateTime.MinValue.
        /// </summary>
        public DateTime ToDay { get { return HrKeys.ParseDay(To); } }
        // ---- derived status predicates ----------------------------------
        public bool Locked { get { return Status == Final; } }
        /// <summary>
        /// Only Final locks and only Draft is editable, so reviewed and approved runs are neither
        /// editable nor locked.
        /// </summary>
        public bool Editable { get { return Status == Draft; } }
        public bool IsSettlement { get { return Kind == KindSettlement; } }

        // ---- derived totals (always recomputed, never stored) ----------
        public long Gross        { get { long s = 0; foreach (PayLine l in Lines) s += l.Gross; return s; } }
        /// <summary>
        /// Each total walks every line, and each line recomputes its own sums, so every read costs
        /// a full pass; ToJson makes six such passes. Run Net is the plain sum of line Nets, while
        /// CashTotal and BankTotal sum clamped amounts. Lines with Net 1000 and -200 thus give Net
        /// 800 but cash plus bank of 1000.
        /// </summary>
        public long Deductions   { get { long s = 0; foreach (PayLine l in Lines) s += l.Deductions; return s; } }
        public long Net          { get { long s = 0; foreach (PayLine l in Lines) s += l.Net; return s; } }
        public long CommissionTotal { get { long s = 0; foreach (PayLine l in Lines) s += l.Commission; return s; } }
        public long EmployerCost { get { long s = 0; foreach (PayLine l in Lines) s += l.EmployerCost; return s; } }
        public long CashTotal    { get { long s = 0; foreach (PayLine l in Lines) s += l.CashAmount; return s; } }
        public long BankTotal    { get { long s = 0; foreach (PayLine l in Lines) s += l.BankAmount; return s; } }

        /// <summary>
        /// Returns the first line whose Staff matches by ordinal string equality, or null when none
        /// matches.
        /// </summary>
        public PayLine Line(string staff)
        {
            foreach (PayLine l in Lines) if (l.Staff == staff) return l;
            return null;
        }

        // ---- persistence -----------------------------------------------
        // No logic here. Persists the run wholesale.
        public JsonObj ToJson()
        {
            // The header totals are written for readers of the stored text; FromJson never reads
            // them back.
            JsonObj o = JsonText.Obj()
                .Set("id", Id).Set("branch", Branch).Set("from", From)
                .Set("to", To).Set("status", Status)
                .Set("currency", Currency).Set("country", Country)
                .Set("created_by", CreatedBy).Set("created_at", CreatedAt)
                .Set("final_by", FinalBy).Set("final_at", FinalAt)
                .Set("pay_date", PayDate)
                .Set("expense", ExpenseRef)
                .Set("gross", Gross).Set("deductions", Deductions)
                .Set("net", Net)
                .Set("kind", Kind).Set("cycle", Cycle)
                .Set("employer_cost", EmployerCost)
                .Set("cash_total", CashTotal).Set("bank_total", BankTotal)
                .Set("reviewed_by", ReviewedBy).Set("reviewed_at", ReviewedAt)
                .Set("approved_by", ApprovedBy).Set("approved_at", ApprovedAt)
                .Set("corrected", Corrected)
                .Set("journal", Journal);
            if (Reopened.Count > 0)
            {
                var rs = new List<object>();
                foreach (HrNote r in Reopened) rs.Add(r.ToJson());
                o.Set("reopened", rs);
            }
            if (Settle != null) o.Set("settle", Settle.ToJson());
            var lines = new List<object>();
            foreach (PayLine l in Lines) lines.Add(l.ToJson());
            o.Set("lines", lines);
            return o;
        }

        // Strictly a deserialiser: no validation beyond a usable header.
        // `status` defaults to draft.
        public static HrRun FromJson(object o)
        {
            // A null input yields null rather than a blank draft.
            if (o == null) return null;
            string stored = JsonText.Str(o, "status");
            HrRun r = new HrRun();
            r.Id = JsonText.Str(o, "id"); r.Branch = JsonText.Str(o, "branch", "main");
            r.From = JsonText.Str(o, "from"); r.To = JsonText.Str(o, "to");
            // For example, "final" or "approved" is kept as stored, while "paid" or an empty
            // string becomes "draft".
            r.Status = (stored == HrRun.Final || stored == Reviewed || stored == Approved)
                ? stored : HrRun.Draft;
            r.Currency = JsonText.Str(o, "currency");
            r.Country = JsonText.Str(o, "country", "EG");
            r.CreatedBy = JsonText.Str(o, "created_by");
            r.CreatedAt = JsonText.Str(o, "created_at");
            r.FinalBy = JsonText.Str(o, "final_by");
            r.FinalAt = JsonText.Str(o, "final_at");
            r.PayDate = JsonText.Str(o, "pay_date");
            r.ExpenseRef = JsonText.Str(o, "expense");
            r.Kind = JsonText.Str(o, "kind") == KindSettlement ? KindSettlement : KindPayroll;
            r.Cycle = HrKeys.Cut(JsonText.Str(o, "cycle"), 10);
            r.ReviewedBy = JsonText.Str(o, "reviewed_by");
            r.ReviewedAt = JsonText.Str(o, "reviewed_at");
            r.ApprovedBy = JsonText.Str(o, "approved_by");
            r.ApprovedAt = JsonText.Str(o, "approved_at");
            r.Corrected = JsonText.Bool(o, "corrected");
            r.Journal = JsonText.Bool(o, "journal");
            // The header check runs before any nested list is read. A run without an Id, or with
            // an unparseable From or To, is dropped whole.
            if (r.Id.Length == 0 || r.FromDay == DateTime.MinValue || r.ToDay == DateTime.MinValue)
                return null;
            foreach (object jRo in JsonText.Arr(o, "reopened"))
            {
                HrNote rn = HrNote.FromJson(jRo);
                if (rn != null) r.Reopened.Add(rn);
            }
            if (JsonText.Has(o, "settle"))
                r.Settle = SettleResult.FromJson(JsonText.Obj(o, "settle"));
            // Lines whose PayLine.FromJson returns null, such as those without a staff id, are
            // left out.
            foreach (object jLn in JsonText.Arr(o, "lines"))
            {
                PayLine ln = PayLine.FromJson(jLn);
                if (ln != null) r.Lines.Add(ln);
            }
            return r;
        }

        // One run per line. Later lines for the same Id win, but a locked
        // run is never replaced. The returned list keeps first-appearance
        // order.
        public static List<HrRun> ParseLines(IEnumerable<string> lines)
        {
            // Ids are compared ordinally, so ids differing only in case are kept as separate runs.
            Dictionary<string, HrRun> byId = new Dictionary<string, HrRun>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            if (lines != null) foreach (string raw in lines)
            {
                // Null and blank lines, and any line not starting with '{' after trimming, are
                // skipped before parsing.
                string line = (raw ?? "").Trim();
                if (line.Length == 0 || line[0] != '{') continue;
                // Only FormatException is caught; any other exception from parsing escapes
                // ParseLines.
                try
                {
                    HrRun r = HrRun.FromJson(JsonText.Parse(line));
                    if (r == null) continue;
                    // An Id enters the order on first sighting. For example, lines A draft, B, A
                    // final, A draft give the order A, B. A ends as the final record, because the
                    // third line replaced the draft and the fourth was refused.
                    if (!byId.ContainsKey(r.Id)) order.Add(r.Id);
                    // The lock test looks at the record already held. A final record can replace a
                    // draft, but once a final record is held, nothing later replaces it, not even
                    // another final one.
                    if (byId.ContainsKey(r.Id) && byId[r.Id].Locked) continue;
                    byId[r.Id] = r;
                }
                catch (FormatException) { /* a torn line only loses itself */ }
            }
            List<HrRun> res = new List<HrRun>();
            // Every id in order has an entry, because an id is added only on the pass that also
            // stores its run.
            foreach (string id in order) res.Add(byId[id]);
            return res;
        }
    }
    // =========================================================================
    //  PayInput — everything one closed window needs.
    // =========================================================================
    public sealed class PayInput
    {
        /// <summary>
        /// Every collection starts as an empty list, so a caller may leave any of them unset.
        /// Staff, File and Sheet start null.
        /// </summary>
        public IList<LeaveRequest> Leave = new List<LeaveRequest>();
        public IList<StaffEntry> Ledger = new List<StaffEntry>();
        public IList<HrLoan> Loans = new List<HrLoan>();
        public IList<PayRetro> Retro = new List<PayRetro>();
        public StaffMember Staff;
        public HrEmployee File;
        public Timesheet Sheet;
        public long Commission;
        // Commission already posted for this worker over the same window.
        public long CommissionPosted;
        public long Tips;
        public decimal Units;
        public bool CommissionUnapproved;
        // Year-to-date tax figures.
        public long YtdTaxable;
        public long YtdTax;
        public decimal YtdMonths;
        public PayInput() { }
    }
    // =========================================================================
    //  RunPostings
    // =========================================================================
    //  The run's expense and the per-employee ledger entries.
    public sealed class RunPostings
    {
        /// <summary>
        /// One expense amount for the whole run, alongside the per-employee Entries; both start at
        /// zero or empty.
        /// </summary>
        public long Expense;
        public readonly List<StaffEntry> Entries = new List<StaffEntry>();
        public string ExpenseNote = "";
        public RunPostings() { }
    }
}
