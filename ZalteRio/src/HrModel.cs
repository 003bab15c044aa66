/*
 * Holds the HR records that are stored as one JSON object per line: the employee file, its log
 * notes, documents on file, pay adjustments, edits to computed figures and each month's advance
 * repayment parts. Each type pairs a ToJson with a static FromJson. ToJson mostly writes only set
 * or nonzero values. FromJson cuts, clamps or whitelists each field as it reads it, and returns
 * null when a required value is missing. HrEmployee.ParseLines and HrDocument.ParseLines read text
 * lines, skipping blank lines, lines that do not start with '{' and lines whose parse throws
 * FormatException; employees keep the first file per staff id, and documents keep the last record
 * per id in first-seen order. The Check methods return the first problem as a text key, or empty.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    // The employee file and its series. One object per line.

    /// <summary>The person file. Admin-only: it carries the EID and the salary.</summary>
    public sealed class HrEmployee
    {
        /// <summary>
        /// The employee types. FromJson reads any other text as Full, and PayBasis falls back to
        /// the hourly basis for Hourly when no basis is set.
        /// </summary>
        public const string Full = "full", Part = "part", Hourly = "hourly";
        /// <summary>
        /// The status values. FromJson reads anything unknown as Active, and HasLeft, LeftDay and
        /// Check all test for Left.
        /// </summary>
        public const string Active = "active", OnLeave = "leave", Left = "left";
        /// <summary>
        /// The pay methods. Any other text is read as PayBank, and Check refuses PayMixed unless
        /// CashPart is above zero.
        /// </summary>
        public const string PayBank = "bank", PayCash = "cash", PayMixed = "mixed";

        /// <summary>
        /// The key of the file. FromJson returns null when it is empty, Find matches it with
        /// ordinal equality, and ParseLines drops any later line with a staff id already read.
        /// </summary>
        public string StaffId = "";
        public string JobTitle = "", Department = "", Branch = "",
                      Position = "", Manager = "";
        /// <summary>
        /// Joined, ProbationEnd, Dob and LeftOn are passed through Day on read, so they hold
        /// whatever HrKeys.Day writes for the parsed date rather than the raw text.
        /// </summary>
        public string Joined = "", ProbationEnd = "", EmpType = Full;
        public string Nationality = "", Dob = "";
        public string Phone = "", Email = "", EmergencyName = "", EmergencyPhone = "";

        // How the salary is paid, and to whom
        public string PayMethod = PayBank;
        /// <summary>
        /// On read, Iban goes through Wps.CleanAccount. Check validates it only when it starts with
        /// "AE".
        /// </summary>
        public string BankName = "", Iban = "", AccountNo = "";
        public string WpsPersonId = "";   // the person id on this employee's WPS record
        /// <summary>
        /// Read with a limit of 9. When it is non-empty, Check refuses a value that fails
        /// Wps.Digits(WpsRouting, 9).
        /// </summary>
        public string WpsRouting = "";
        /// <summary>
        /// All four are clamped to zero or more on read. Fixed adds them, e.g. 500000 + 200000 +
        /// 50000 + 0 = 750000 fils.
        /// </summary>
        public long Basic, Housing, Transport, Other;   // fils per month
        public long HourlyRate;                          // fils per hour, Hourly only

        // The pay basis and its rates
        public string PayBasisSet = "";   // "" = the employee type decides: monthly, or hourly for Hourly
        /// <summary>
        /// DailyRate, PieceRate and CashPart are clamped to zero or more on read, and are written
        /// only when above zero.
        /// </summary>
        public long DailyRate;            // fils per working day
        public long PieceRate;            // fils per job
        public long CashPart;             // fils per month paid in cash, PayMixed only

        // Payroll law
        public string Scheme = "";     // the SI scheme this employee is on; "" uses the default
        public bool TaxOff;
        public bool TaxDisabled;

        /// <summary>
        /// FromJson keeps only values from 1 to 99 and stores 0 otherwise: 50 stays 50, while 100
        /// or -3 become 0. ToJson writes it only when it is positive.
        /// </summary>
        public int PartPct;
        public bool Emirati;
        public bool Nafis;
        public bool Skilled;

        // Other standing pay items
        public readonly List<PayItem> Items = new List<PayItem>();

        // How much of each advance is repaid each month, in fils, by advance.
        public readonly Dictionary<string, long> Repay =
            new Dictionary<string, long>(StringComparer.Ordinal);

        public string Notes = "", Contract = "";
        // The code a cashier keys on the pay-code reader.
        public string DeviceCode = "";
        /// <summary>
        /// Check requires LeftOn to be set once this is Left.
        /// </summary>
        public string Status = Active;
        public string LeftOn = "", LeftReason = "";

        // The erasure reference and its register number.
        public string Erased = "";
        /// <summary>
        /// This number is written only together with Erased, so a number without a reference is not
        /// saved.
        /// </summary>
        public int ErasedNo;

        /// <summary>
        /// FromJson keeps at most 21 entries and drops the rest.
        /// </summary>
        public readonly List<Unavailable> NotAvailable = new List<Unavailable>();

        /// <summary>
        /// Every note that reads back is kept, with no cap. The log is written only when it has
        /// entries.
        /// </summary>
        public readonly List<HrNote> Log = new List<HrNote>();
        /// <summary>
        /// Read and written as it is, with no cutting. ToJson writes it last.
        /// </summary>
        public string Upd = "";

        public bool IsErased { get { return Erased.Length > 0; } }

        /// <summary>The file with this staff id in the list, or null.</summary>
        public static HrEmployee Find(IEnumerable<HrEmployee> list, string staffId)
        {
            // A null list or an empty id returns null without scanning. Otherwise the first match
            // wins.
            if (list == null || string.IsNullOrEmpty(staffId)) return null;
            foreach (HrEmployee m in list) if (m.StaffId == staffId) return m;
            return null;
        }
        /// <summary>
        /// Only the four monthly amounts are added. HourlyRate, DailyRate, PieceRate and Items are
        /// not part of it.
        /// </summary>
        public long Fixed { get { return Basic + Housing + Transport + Other; } }
        /// <summary>The pay basis: the one set on the file, or by their type.</summary>
        public string PayBasis
        {
            get
            {
                // A basis set on the file wins. Otherwise, e.g., PayBasisSet "" with EmpType Part
                // gives "monthly", and with EmpType Hourly gives "hourly", because the Hourly
                // constant is that same text.
                return PayBasisSet.Length > 0 ? PayBasisSet
                     : EmpType == Hourly      ? Hourly : "monthly";
            }
        }
        /// <summary>
        /// True whenever the basis is "hourly", whether it was set on the file or came from the
        /// type.
        /// </summary>
        public bool IsHourly { get { return PayBasis == Hourly; } }
        public bool HasLeft { get { return Status == Left; } }

        /// <summary>The join day: the recorded one, else the hire date on the
        /// employee list. MinValue when neither parses.</summary>
        public DateTime JoinedDay(StaffMember m)
        {
            // StaffMember.Start is used only when Joined does not parse and m is not null.
            DateTime d = HrKeys.ParseDay(Joined);
            if (d == DateTime.MinValue && m != null) d = HrKeys.ParseDay(m.Start);
            return d;
        }
        /// <summary>
        /// MinValue unless Status is Left. When it is Left, the value is whatever ParseDay makes of
        /// LeftOn.
        /// </summary>
        public DateTime LeftDay { get { return HasLeft ? HrKeys.ParseDay(LeftOn) : DateTime.MinValue; } }

        /// <summary>
        /// With pay false, the pay tab is left out: the method, bank details, amounts, rates,
        /// scheme, tax flags, items and repayments. Lines always passes true.
        /// </summary>
        public JsonObj ToJson(bool pay)
        {
            JsonObj o = JsonText.Obj().Set("staff", StaffId);
            // put skips null or empty strings, so those keys are absent from the object.
            Action<string, string> put = delegate(string k, string v)
            {
                if (!string.IsNullOrEmpty(v)) o.Set(k, v);
            };
            put("title", JobTitle); put("dept", Department); put("branch", Branch);
            put("joined", Joined); put("probation", ProbationEnd);
            // type and status are always written, even at their defaults.
            o.Set("type", EmpType);
            put("nat", Nationality); put("dob", Dob);
            put("phone", Phone); put("email", Email);
            put("em_name", EmergencyName); put("em_phone", EmergencyPhone);
            put("position", Position); put("manager", Manager);
            o.Set("status", Status);
            put("left_on", LeftOn); put("left_reason", LeftReason);
            put("notes", Notes);
            put("device_code", DeviceCode);
            put("contract", Contract);
            if (PartPct > 0) o.Set("part_pct", PartPct);
            if (Emirati) o.Set("emirati", true);
            if (Nafis) o.Set("nafis", true);
            if (Skilled) o.Set("skilled", true);
            if (Erased.Length > 0) o.Set("erased", Erased).Set("erased_no", ErasedNo);
            if (NotAvailable.Count > 0)
            {
                List<object> av = new List<object>();
                foreach (Unavailable u in NotAvailable) av.Add(u.ToJson());
                o.Set("avail", av);
            }
            if (Log.Count > 0)
            {
                List<object> ln = new List<object>();
                foreach (HrNote n in Log) ln.Add(n.ToJson());
                o.Set("log", ln);
            }
            // Of the pay values, pay_method and the four monthly amounts are always written, even
            // when zero; the other rates appear only when positive.
            if (pay)
            {
                o.Set("pay_method", PayMethod);
                put("bank", BankName);
                put("iban", Iban);
                put("account", AccountNo);
                put("wps_id", WpsPersonId);
                put("wps_routing", WpsRouting);
                o.Set("basic", Basic).Set("housing", Housing)
                 .Set("transport", Transport).Set("other", Other);
                if (HourlyRate > 0) o.Set("hourly", HourlyRate);
                if (PayBasisSet.Length > 0) o.Set("pay_basis", PayBasisSet);
                if (DailyRate > 0) o.Set("daily", DailyRate);
                if (PieceRate > 0) o.Set("piece", PieceRate);
                if (CashPart > 0) o.Set("cash_part", CashPart);
                if (Scheme.Length > 0) o.Set("si_scheme", Scheme);
                if (TaxOff) o.Set("tax_off", true);
                if (TaxDisabled) o.Set("tax_disabled", true);
                if (Items.Count > 0)
                {
                    List<object> it = new List<object>();
                    foreach (PayItem i in Items) it.Add(i.ToJson());
                    o.Set("items", it);
                }
                if (Repay.Count > 0)
                {
                    JsonObj rp = JsonText.Obj();
                    foreach (KeyValuePair<string, long> kv in Repay) rp.Set(kv.Key, kv.Value);
                    o.Set("repay", rp);
                }
            }
            put("upd", Upd);
            return o;
        }

        /// <summary>
        /// Returns null for null input or an empty staff id. Every other field falls back to its
        /// default when it is missing or invalid.
        /// </summary>
        public static HrEmployee FromJson(object o)
        {
            if (o == null) return null;
            HrEmployee m = new HrEmployee();
            m.StaffId = HrKeys.Cut(JsonText.Str(o, "staff"), 40);
            if (m.StaffId.Length == 0) return null;
            m.JobTitle = HrKeys.Cut(JsonText.Str(o, "title"), 60);
            m.Department = HrKeys.Cut(JsonText.Str(o, "dept"), 60);
            m.Branch = HrKeys.Cut(JsonText.Str(o, "branch"), 40);
            m.Joined = Day(JsonText.Str(o, "joined"));
            m.ProbationEnd = Day(JsonText.Str(o, "probation"));
            string type = JsonText.Str(o, "type");
            // The match is exact. "contract" or "Part" with a capital both become Full.
            m.EmpType = type == Part || type == Hourly ? type : Full;
            m.Nationality = HrKeys.Cut(JsonText.Str(o, "nat"), 40);
            m.Dob = Day(JsonText.Str(o, "dob"));
            m.Phone = HrKeys.Cut(JsonText.Str(o, "phone"), 32);
            m.Email = HrKeys.Cut(JsonText.Str(o, "email"), 120);
            m.EmergencyName = HrKeys.Cut(JsonText.Str(o, "em_name"), 60);
            m.EmergencyPhone = HrKeys.Cut(JsonText.Str(o, "em_phone"), 32);
            m.Position = HrKeys.Cut(JsonText.Str(o, "position"), 40);
            m.Manager = HrKeys.Cut(JsonText.Str(o, "manager"), 40);
            string st = JsonText.Str(o, "status");
            m.Status = st == OnLeave || st == Left ? st : Active;
            m.LeftOn = Day(JsonText.Str(o, "left_on"));
            m.LeftReason = HrKeys.Cut(JsonText.Str(o, "left_reason"), 200);
            m.Notes = HrKeys.Cut(JsonText.Str(o, "notes"), 2000);
            // The contract text goes through EosCalc.CleanContract.
            m.Contract = EosCalc.CleanContract(JsonText.Str(o, "contract"));
            int pct = JsonText.Int(o, "part_pct", 0);
            m.PartPct = pct > 0 && pct < 100 ? pct : 0;
            // The people-card flags.
            m.Emirati = JsonText.Bool(o, "emirati");
            m.Nafis = JsonText.Bool(o, "nafis");
            m.Skilled = JsonText.Bool(o, "skilled");
            // Erased varieties and rejected items
            m.Erased = HrKeys.Cut(JsonText.Str(o, "erased"), 40);
            m.ErasedNo = JsonText.Int(o, "erased_no", 0);
            foreach (object a in JsonText.Arr(o, "avail"))
            {
                Unavailable u = Unavailable.FromJson(a);
                // A 22nd valid entry and any after it are dropped.
                if (u != null && m.NotAvailable.Count < 21) m.NotAvailable.Add(u);
            }
            // The device code goes through RawPunch.CleanCode.
            m.DeviceCode = RawPunch.CleanCode(JsonText.Str(o, "device_code"));
            foreach (object l in JsonText.Arr(o, "log"))
            {
                HrNote n = HrNote.FromJson(l);
                if (n != null) m.Log.Add(n);
            }
            string pm = JsonText.Str(o, "pay_method");
            m.PayMethod = pm == PayCash ? PayCash : pm == PayMixed ? PayMixed : PayBank;
            m.BankName = HrKeys.Cut(JsonText.Str(o, "bank"), 60);
            m.Iban = Wps.CleanAccount(JsonText.Str(o, "iban"));
            m.AccountNo = HrKeys.Cut(JsonText.Str(o, "account"), 40);
            // The cut to 35 happens before the spaces are removed, so a spaced-out id can end up
            // shorter than 35 characters.
            m.WpsPersonId = HrKeys.Cut(JsonText.Str(o, "wps_id"), 35)
                                  .Replace(" ", "");   // the card OCR splits "1 0 0 ..."
            m.WpsRouting = HrKeys.Cut(JsonText.Str(o, "wps_routing"), 9);
            // Math.Max turns a negative stored amount into 0, e.g. -5000 becomes 0.
            m.Basic = Math.Max(0L, JsonText.Long(o, "basic"));
            m.Housing = Math.Max(0L, JsonText.Long(o, "housing"));
            m.Transport = Math.Max(0L, JsonText.Long(o, "transport"));
            m.Other = Math.Max(0L, JsonText.Long(o, "other"));
            m.HourlyRate = Math.Max(0L, JsonText.Long(o, "hourly"));
            string basis = JsonText.Str(o, "pay_basis");
            m.PayBasisSet = ZalteRio.PayBasis.Known(basis) ? basis : "";   // unknown, so read as unset
            m.DailyRate = Math.Max(0L, JsonText.Long(o, "daily"));
            m.PieceRate = Math.Max(0L, JsonText.Long(o, "piece"));
            m.CashPart = Math.Max(0L, JsonText.Long(o, "cash_part"));
            m.Scheme = HrKeys.Cut(JsonText.Str(o, "si_scheme"), 20);
            m.TaxOff = JsonText.Bool(o, "tax_off");
            m.TaxDisabled = JsonText.Bool(o, "tax_disabled");
            foreach (object ip in JsonText.Arr(o, "items"))
            {
                PayItem i = PayItem.FromJson(ip);
                // Items that do not read back are skipped, and at most 40 are kept.
                if (i != null && m.Items.Count < 40) m.Items.Add(i);
            }
            Dictionary<string, object> rp = JsonText.Obj(o, "repay");
            if (rp != null)
            {
                foreach (KeyValuePair<string, object> kv in rp)
                {
                    // Each value is read again through JsonText.Long by its key, not cast from
                    // kv.Value.
                    long amt = JsonText.Long(rp, kv.Key);
                    // Zero or negative amounts, and advance keys longer than 60 characters, are
                    // dropped.
                    if (amt > 0 && kv.Key.Length <= 60) m.Repay[kv.Key] = amt;
                }
            }
            m.Upd = JsonText.Str(o, "upd");
            return m;
        }

        /// <summary>Carry the pay tab over from another file.</summary>
        public void CopyPay(HrEmployee from)
        {
            // A null source leaves this file unchanged.
            if (from == null) return;
            // Copies exactly the values that ToJson writes under pay. Identity, status, log,
            // documents and notes stay as they are.
            PayMethod = from.PayMethod; BankName = from.BankName; Iban = from.Iban;
            AccountNo = from.AccountNo; WpsPersonId = from.WpsPersonId;
            WpsRouting = from.WpsRouting;
            Basic = from.Basic; Housing = from.Housing;
            Transport = from.Transport; Other = from.Other;
            HourlyRate = from.HourlyRate; PayBasisSet = from.PayBasisSet;
            DailyRate = from.DailyRate; PieceRate = from.PieceRate;
            CashPart = from.CashPart; Scheme = from.Scheme;
            TaxOff = from.TaxOff; TaxDisabled = from.TaxDisabled;
            // Items and Repay are cleared first, so the result matches the source rather than
            // merging the two.
            Items.Clear(); Items.AddRange(from.Items);
            Repay.Clear();
            foreach (KeyValuePair<string, long> kv in from.Repay) Repay[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Normalises a date string by parsing it and formatting it again.
        /// </summary>
        private static string Day(string s) { return HrKeys.Day(HrKeys.ParseDay(s)); }

        /// <summary>The first problem found, as a text key; empty when the file
        /// is fine.</summary>
        public string Check()
        {
            // The checks run in a fixed order: email, left date, AE IBAN, routing, mixed cash
            // part, then each pay item. Only the first failing key is returned.
            if (Email.Length > 0 && !EmailCheck.Syntax(Email).Ok) return "hr_err_email";
            if (Status == Left && LeftOn.Length == 0) return "hr_err_left_on";
            // Only IBANs that begin with "AE" are checked here. Any other prefix passes.
            if (Iban.Length > 0 && Iban.StartsWith("AE", StringComparison.Ordinal) && !Wps.IbanOk(Iban))
                return "hr_err_iban";
            if (WpsRouting.Length > 0 && !Wps.Digits(WpsRouting, 9)) return "hr_err_routing";
            if (PayMethod == PayMixed && CashPart <= 0) return "hr_err_cash_part";
            foreach (PayItem i in Items)
            {
                string err = i.Check();
                if (err.Length > 0) return err;
            }
            return "";
        }

        /// <summary>
        /// Exceptions other than FormatException are not caught here and reach the caller.
        /// </summary>
        public static List<HrEmployee> ParseLines(IEnumerable<string> lines)
        {
            List<HrEmployee> list = new List<HrEmployee>();
            if (lines == null) return list;
            foreach (string line in lines)
            {
                string t = (line ?? "").Trim();
                // Skips blank lines and the '#' header line that Lines writes.
                if (t.Length == 0 || t[0] != '{') continue;
                try
                {
                    HrEmployee m = FromJson(JsonText.Parse(t));
                    // A duplicate staff id keeps the file read first. Find scans the list, so each
                    // line costs time in proportion to the files read so far.
                    if (m != null && Find(list, m.StaffId) == null) list.Add(m);
                }
                catch (FormatException) { }
            }
            return list;
        }

        /// <summary>
        /// Writes a header line, then one JSON object per file, each ending in CRLF. The pay tab is
        /// always included.
        /// </summary>
        public static string Lines(IEnumerable<HrEmployee> list)
        {
            StringBuilder sb = new StringBuilder(
                "# hr employee files: one JSON object per line (docs\\hr.md)\r\n");
            foreach (HrEmployee m in list) sb.Append(JsonText.Write(m.ToJson(true))).Append("\r\n");
            return sb.ToString();
        }
    }

    /// <summary>One note in the employee's log.</summary>
    public sealed class HrNote
    {
        /// <summary>
        /// Any other kind text is read as Note.
        /// </summary>
        public const string Note = "note", Warning = "warning";

        public string Id = "";
        public string Kind = Note;
        public string At = "";     // when, "yyyy-MM-dd HH:mm"
        public string By = "";     // the person who wrote it: recorded, not verified
        public string Text = "";

        public JsonObj ToJson()
        {
            // All five values are always written, including empty ones.
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("at", At)
                .Set("by", By).Set("text", Text);
        }

        /// <summary>
        /// Returns null when the cut text is empty. A missing id gets a fresh Ids.New value on
        /// every read, so it differs each time the same line is read.
        /// </summary>
        public static HrNote FromJson(object o)
        {
            if (o == null) return null;
            HrNote n = new HrNote();
            n.Id = HrKeys.Cut(JsonText.Str(o, "id"), 40);
            n.Kind = JsonText.Str(o, "kind") == Warning ? Warning : Note;
            n.At = HrKeys.Cut(JsonText.Str(o, "at"), 40);
            n.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            n.Text = HrKeys.Cut(JsonText.Str(o, "text"), 1000);
            if (n.Text.Length == 0) return null;
            if (n.Id.Length == 0) n.Id = Ids.New();
            return n;
        }
    }

    /// <summary>A document on file. Owner is a staff id, or "shop" for the
    /// company's own ones.</summary>
    public sealed class HrDocument
    {
        /// <summary>
        /// The owner value that IsShop tests for, used for the company's own documents.
        /// </summary>
        public const string ShopOwner = "shop";

        public string Id = "";
        /// <summary>
        /// Required: FromJson returns null when it is empty.
        /// </summary>
        public string Owner = "";
        public string Type = "custom";
        public string Name = "";
        public string Number = "";
        public string Issued = "";
        public string Expires = "";
        public string Notes = "";
        /// <summary>
        /// File is written together with its type, name and size, and only when File is non-empty.
        /// </summary>
        public string File = "";
        public string FileType = "";
        public string FileName = "";
        public long FileSize;
        public string Upd = "";
        public string By = "";
        public bool Archived;

        public bool IsShop { get { return Owner == ShopOwner; } }
        /// <summary>
        /// Parsed again on every access.
        /// </summary>
        public DateTime ExpiresDay { get { return HrKeys.ParseDay(Expires); } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("owner", Owner).Set("type", Type);
            if (Name.Length > 0) o.Set("name", Name);
            if (Number.Length > 0) o.Set("number", Number);
            if (Issued.Length > 0) o.Set("issued", Issued);
            if (Expires.Length > 0) o.Set("expires", Expires);
            if (Notes.Length > 0) o.Set("notes", Notes);
            if (File.Length > 0)
                o.Set("file", File).Set("file_type", FileType)
                 .Set("file_name", FileName).Set("file_size", FileSize);
            if (Archived) o.Set("archived", true);
            if (Upd.Length > 0) o.Set("upd", Upd);
            if (By.Length > 0) o.Set("by", By);
            return o;
        }

        /// <summary>
        /// Returns null for null input or an empty owner. An unknown type becomes "custom", and a
        /// missing id gets a new one.
        /// </summary>
        public static HrDocument FromJson(object o)
        {
            if (o == null) return null;
            HrDocument d = new HrDocument();
            d.Id = HrKeys.Cut(JsonText.Str(o, "id"), 40);
            d.Owner = HrKeys.Cut(JsonText.Str(o, "owner"), 40);
            if (d.Owner.Length == 0) return null;
            string t = JsonText.Str(o, "type");
            d.Type = HrDocTypes.Known(t) ? t : "custom";
            d.Name = HrKeys.Cut(JsonText.Str(o, "name"), 60);
            d.Number = HrKeys.Cut(JsonText.Str(o, "number"), 60);
            d.Notes = HrKeys.Cut(JsonText.Str(o, "notes"), 500);
            // Both dates are normalised by parsing and formatting them again, the same way Day
            // does for employees.
            d.Issued = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "issued")));
            d.Expires = HrKeys.Day(HrKeys.ParseDay(JsonText.Str(o, "expires")));
            d.File = HrKeys.Cut(JsonText.Str(o, "file"), 64);
            d.FileType = HrKeys.Cut(JsonText.Str(o, "file_type"), 40);
            d.FileName = HrKeys.Cut(JsonText.Str(o, "file_name"), 120);
            d.FileSize = JsonText.Long(o, "file_size");
            d.Archived = JsonText.Bool(o, "archived");
            d.Upd = JsonText.Str(o, "upd");
            d.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            if (d.Id.Length == 0) d.Id = Ids.New();
            return d;
        }

        /// <summary>A custom type needs the name the row shows instead. A date
        /// out of order is refused rather than guessed.</summary>
        public string Check()
        {
            // A custom type must have a name. Dates are compared only when both parse.
            if (Type == "custom" && Name.Length == 0) return "hr_err_doc_name";
            DateTime i = HrKeys.ParseDay(Issued), e = ExpiresDay;
            // The test is strict: a document issued on the 10th and expiring on the 9th of the
            // same month is refused, while the same day for both passes.
            if (i != DateTime.MinValue && e != DateTime.MinValue && e < i) return "hr_err_doc_dates";
            return "";
        }

        /// <summary>Later lines win by id and the original order is kept.</summary>
        public static List<HrDocument> ParseLines(IEnumerable<string> lines)
        {
            // byId holds the latest record per id, and order holds each id once, at the place it
            // was first seen.
            Dictionary<string, HrDocument> byId = new Dictionary<string, HrDocument>(StringComparer.Ordinal);
            List<string> order = new List<string>();
            if (lines != null)
                foreach (string line in lines)
                {
                    string t = (line ?? "").Trim();
                    if (t.Length == 0 || t[0] != '{') continue;
                    try
                    {
                        HrDocument d = FromJson(JsonText.Parse(t));
                        if (d == null) continue;
                        // E.g. lines A, B and then a later A give [later A, B].
                        if (!byId.ContainsKey(d.Id)) order.Add(d.Id);
                        byId[d.Id] = d;
                    }
                    catch (FormatException) { }
                }
            List<HrDocument> r = new List<HrDocument>();
            foreach (string k in order) r.Add(byId[k]);
            return r;
        }
    }

    /// <summary>Document types and which of them apply in which country. The
    /// label key is hr_dt_&lt;type&gt;, with hr_dt_custom for a free-named one.</summary>
    public static class HrDocTypes
    {
        /// <summary>
        /// "custom" is in both Person and Shop.
        /// </summary>
        public static readonly string[] Person = new string[]
        {
            "passport", "visa", "eid", "labour_card", "health_card", "food_cert",
            "insurance", "eg_national_id", "eg_health_cert", "eg_insurance",
            "licence", "contract", "first_aid", "fire_safety", "training", "custom"
        };
        /// <summary>The training types among the person's list.</summary>
        public static readonly string[] Training = new string[]
        {
            "food_cert", "first_aid", "fire_safety", "training"
        };
        public static readonly string[] Shop = new string[]
        {
            "trade_licence", "municipality", "tenancy", "civil_defence",
            "eg_commercial_register", "eg_tax_card", "vehicle", "custom"
        };

        /// <summary>
        /// A null type is tested as "", which is in neither list, so the result is false.
        /// </summary>
        public static bool Known(string t)
        {
            return Array.IndexOf(Person, t ?? "") >= 0 || Array.IndexOf(Shop, t ?? "") >= 0;
        }

        /// <summary>Egypt types are offered only in Egypt, and the UAE-only ones
        /// only in the UAE; the rest everywhere.</summary>
        public static bool ForCountry(string type, string country)
        {
            // Because && binds tighter than ||, "eid" with "EG" gives false, "eid" with "AE" gives
            // true, and "passport" gives true for any country.
            if ((type ?? "").StartsWith("eg_", StringComparison.Ordinal)) return country == "EG";
            return type != "eid" && type != "labour_card" && type != "civil_defence" || country == "AE";
        }

        /// <summary>
        /// Only null maps to custom. An unlisted type such as "x" still gives "hr_dt_x".
        /// </summary>
        public static string NameKey(string type) { return "hr_dt_" + (type ?? "custom"); }
    }

    /// <summary>One amount added to or taken off the pay: a bonus, an encashed
    /// day, another addition, a deduction.</summary>
    public sealed class PayAdjust
    {
        /// <summary>
        /// Any other kind text is read as Bonus.
        /// </summary>
        public const string Bonus = "bonus", Encash = "encash", OtherAdd = "add", Deduct = "deduct";

        public string Id = "";
        public string Kind = Bonus;
        public string Label = "";
        public long Amount;          // fils, positive; whether it is taken off is Kind's call
        public string Reason = "";
        public string By = "";
        public string At = "";

        /// <summary>
        /// Every kind except Deduct counts as an addition.
        /// </summary>
        public bool IsAddition { get { return Kind != Deduct; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("id", Id).Set("kind", Kind).Set("label", Label)
                .Set("amount", Amount).Set("reason", Reason).Set("by", By).Set("at", At);
        }

        /// <summary>
        /// The amount is clamped to zero or more, and a missing id gets a new Ids.New value.
        /// </summary>
        public static PayAdjust FromJson(object o)
        {
            if (o == null) return null;
            PayAdjust a = new PayAdjust();
            a.Id = HrKeys.Cut(JsonText.Str(o, "id"), 40);
            string k = JsonText.Str(o, "kind");
            a.Kind = k == Encash || k == OtherAdd || k == Deduct ? k : Bonus;
            a.Label = HrKeys.Cut(JsonText.Str(o, "label"), 60);
            a.Amount = Math.Max(0L, JsonText.Long(o, "amount"));
            a.Reason = HrKeys.Cut(JsonText.Str(o, "reason"), 200);
            a.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            a.At = JsonText.Str(o, "at");
            if (a.Id.Length == 0) a.Id = Ids.New();
            return a;
        }
    }

    /// <summary>One change to a figure of a computed month:
    /// the old number is kept beside the new one, who changed it and the stated
    /// reason.</summary>
    public sealed class PayEdit
    {
        public string Field = "", Reason = "", By = "", At = "";
        /// <summary>
        /// The figure before and after the change.
        /// </summary>
        public long From, To;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("field", Field).Set("from", From).Set("to", To)
                .Set("reason", Reason).Set("by", By).Set("at", At);
        }

        /// <summary>
        /// From and To are read as stored. The edit is refused, returning null, when Field is not
        /// in PayLine.EditableFields.
        /// </summary>
        public static PayEdit FromJson(object o)
        {
            if (o == null) return null;
            PayEdit e = new PayEdit();
            e.Field = JsonText.Str(o, "field");
            e.From = JsonText.Long(o, "from");
            e.To = JsonText.Long(o, "to");
            e.Reason = HrKeys.Cut(JsonText.Str(o, "reason"), 200);
            e.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            e.At = JsonText.Str(o, "at");
            // This check runs after every value has been read, so any unlisted field drops the
            // whole edit.
            if (Array.IndexOf(PayLine.EditableFields, e.Field) < 0) return null;
            return e;
        }
    }

    /// <summary>One month's share of one advance, as carried on the pay line:
    /// the amount and what is left after it.</summary>
    public sealed class RepayPart
    {
        public string Advance = "";
        /// <summary>
        /// Amount is this month's share, and Outstanding is what is left of the advance after it.
        /// </summary>
        public long Amount, Outstanding;

        public JsonObj ToJson()
        {
            return JsonText.Obj().Set("advance", Advance).Set("amount", Amount)
                .Set("outstanding", Outstanding);
        }

        /// <summary>
        /// Returns null only for null input. The values are taken as stored, without cutting or
        /// clamping.
        /// </summary>
        public static RepayPart FromJson(object o)
        {
            if (o == null) return null;
            RepayPart p = new RepayPart();
            p.Advance = JsonText.Str(o, "advance");
            p.Amount = JsonText.Long(o, "amount");
            p.Outstanding = JsonText.Long(o, "outstanding");
            return p;
        }
    }
}
