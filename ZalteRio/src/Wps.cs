/*
 * Produces salary payment files from a payroll run, using the WPS salary file layout chosen
 * through a WpsPreset. Build checks the run, the employer and every pay line, collects problems
 * into a SifResult, and writes a file only when none of them is blocking. It writes one EDR record
 * per paid person, an optional EVP record, and an SCR header that carries the totals. BulkTransfer
 * and EgyptBank write simpler CSV payment tables from the same run, and BankSheet builds a
 * printable table of every line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio
{
    // The bank's salary file
    public sealed class SifProblem
    {
        /// <summary>
        /// Staff and Name stay empty for problems about the whole file. Key names the problem and
        /// Value carries the rejected value when there is one.
        /// </summary>
        public string Staff = "", Name = "", Key = "", Value = "";
        /// <summary>
        /// A non-blocking problem leaves one person out but still lets the file be produced.
        /// </summary>
        public bool Blocking = true;  // the file is not produced
    }
    public sealed class SifResult
    {
        public readonly List<SifProblem> Problems = new List<SifProblem>();
        /// <summary>
        /// Content must also be non-empty, so a result that was never written is not Ok even when
        /// it has no blocking problem.
        /// </summary>
        public bool Ok { get { foreach (SifProblem p in Problems) if (p.Blocking) return false; return Content.Length > 0; } }
        public int Count;      // employees in it
        /// <summary>
        /// This is the sum of the amounts actually written, in minor units.
        /// </summary>
        public long Total;     // minor money units
        public string FileName = "";
        public string Content = "";
    }
    // How a bank reads this file.
    public sealed class WpsPreset
    {
        public string Id = "", Name = "", Source = "", Note = "";
        /// <summary>
        /// Build treats every value other than MonthDashed as the plain form.
        /// </summary>
        public const string MonthPlain = "MMyyyy", MonthDashed = "MM-yyyy";
        public string MonthFormat = MonthPlain;

        /// <summary>
        /// "auto" writes EVP only when the person has a variable amount, "always" writes it for
        /// every EDR, and "off" never writes it.
        /// </summary>
        public const string EvpAuto = "auto", EvpAlways = "always", EvpOff = "off";
        public string Evp = EvpAuto;

        public string Extension = ".SIF";
        public bool ScrFirst = false;         // some payroll vendors' description
        public bool Crlf = true;
        /// <summary>
        /// 0 writes the count unpadded. A width of 4 turns 3 into "0003".
        /// </summary>
        public int CountWidth = 0;
        public bool Verified = false;

        /// <summary>
        /// Every field is a string, bool or int, so the shallow copy can be edited without changing
        /// the shared entry in All.
        /// </summary>
        public WpsPreset Copy() { return (WpsPreset)MemberwiseClone(); }
    }
    public static class WpsPresets
    {
        public const string Standard = "standard", Custom = "custom";

        /// <summary>
        /// A null id is matched as empty, and an unknown id falls back to All[0]. Known lets a
        /// caller tell that fallback apart from a real match.
        /// </summary>
        public static WpsPreset Of(string id)
        {
            foreach (WpsPreset p in All) if (p.Id == (id ?? "")) return p;
            return All[0];
        }
        public static bool Known(string id)
        {
            foreach (WpsPreset p in All) if (p.Id == (id ?? "")) return true;
            return false;
        }

        /// <summary>
        /// Each entry overrides only a few fields and takes the WpsPreset defaults for the rest.
        /// Keep the standard entry first, because Of falls back to it.
        /// </summary>
        public static readonly WpsPreset[] All = new WpsPreset[]
        {
            new WpsPreset
            {
                Id = Standard, Name = "Standard (CBUAE reference guide v1.1)",
                Source = "https://www.dib.ae/docs/default-source/wps-guidelines/wps-file-format-reference-guide_v1-1.pdf",
                Note = "SCR last, MMyyyy, EVP when a variable amount is paid, plain count, .SIF, CRLF"
            },
            new WpsPreset
            {
                Id = "enbd", Name = "Emirates NBD / Emirates Islamic (businessONLINE)",
                Source = "https://www.emiratesislamic.ae/-/media/ei/pdfs/business-online/salary-and-utility-payments/ei_businessonline_salary_wps_file_creation_user_guide.pdf",
                Note = "as the standard; EVP mandatory only when variable pay > 0; one employer per file"
            },
            new WpsPreset
            {
                Id = "mashreq", Name = "Mashreq",
                Source = "https://netbanking.mashreqbank.com/B001/WPS_File_Format_eng.html",
                Note = "as the standard; employer id up to 13 characters in the name"
            },
            new WpsPreset
            {
                Id = "dib", Name = "Dubai Islamic Bank",
                Source = "https://www.dib.ae/docs/default-source/wps-guidelines/wps-file-upload-walkthrough-for-customers-v1.pdf",
                Note = "the reference guide's own bank; uploaded through its portal, which encrypts the file"
            },
            new WpsPreset
            {
                Id = "hsbc", Name = "HSBC UAE (HSBCnet)",
                Source = "https://www.hsbcnet.com/-/media/hsbcnet/learningcentre/helptext/attachments/user-guide/sif_specs.pdf",
                Note = "as the standard; accepts .SIF, .txt or .csv; every record ends with CRLF"
            },
            new WpsPreset
            {
                Id = "hsbc_txt", Name = "HSBC UAE (HSBCnet, .txt)",
                Source = "https://www.hsbcnet.com/-/media/hsbcnet/learningcentre/helptext/attachments/user-guide/sif_specs.pdf",
                Extension = ".txt", Note = "the same file named .txt"
            },
            new WpsPreset
            {
                Id = "rak", Name = "RAKBANK",
                Source = "https://www.rakbank.ae/",
                Note = "no public guide of its own: the standard layout"
            },
            new WpsPreset
            {
                Id = "adcb", Name = "ADCB (ProCash)",
                Source = "https://www.adcb.com/en/business/products-solutions/cash-management/salary-payments",
                Note = "no public guide of its own: the standard layout; ADCB also hands customers an Excel template"
            },
            new WpsPreset
            {
                Id = "exchange", Name = "Exchange house (Al Ansari, Al Fardan, UAE Exchange / Unimoni)",
                Source = "https://alfardanexchange.com/storage/key-facts-statement-wps-3.pdf",
                Note = "no public layout document: the standard layout"
            },
            new WpsPreset
            {
                Id = "vendor_scr_first", Name = "SCR first (some payroll vendors' description)",
                Source = "https://www.zoho.com/en-ae/payroll/academy/compliance/wps-sif-file-format.html",
                ScrFirst = true,
                Note = "disagrees with every bank guide; only if your bank asks for it"
            },
            new WpsPreset { Id = Custom, Name = "Custom (set the points below)", Note = "" },
        };
    }
    public static class Wps
    {
        /// <summary>
        /// A length of 0 accepts any length. An empty or null string is never digits, so Digits("",
        /// 0) is false.
        /// </summary>
        public static bool Digits(string s, int length)
        {
            if (string.IsNullOrEmpty(s) || (length > 0 && s.Length != length)) return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }
        // IBAN or bank account without its spaces and dashes, uppercase, max 34
        public static string CleanAccount(string s)
        {
            StringBuilder b = new StringBuilder();
            string t = (s ?? "").Trim();
            foreach (char c in t)
            {
                // Only spaces and dashes are removed. Every other character is kept and
                // uppercased.
                if (c == ' ' || c == '-') continue;                      // the display grouping
                b.Append(char.ToUpperInvariant(c));
            }
            string r = b.ToString();
            return r.Length > 34 ? r.Substring(0, 34) : r;
        }
        // mod-97 IBAN check; a UAE IBAN must be 23 characters, AE and 21 digits.
        public static bool IbanOk(string iban)
        {
            string c = CleanAccount(iban);
            // IBANs range from 15 to 34 characters.
            if (c.Length < 15 || c.Length > 34) return false;
            // Only an AE IBAN has its exact shape checked. Other countries get just the mod-97
            // test below.
            if (c.StartsWith("AE", StringComparison.Ordinal) && (c.Length != 23 || !Digits(c.Substring(2), 21))) return false;
            // The mod-97 check moves the country code and check digits to the end.
            string rearranged = c.Substring(4) + c.Substring(0, 4);
            int mod = 0;
            foreach (char ch in rearranged)
            {
                int v;
                if (ch >= '0' && ch <= '9') v = ch - '0';
                else if (ch >= 'A' && ch <= 'Z') v = ch - 'A' + 10;
                else return false;
                // A letter stands for the two digits 10–35, so it shifts the running remainder by
                // 100, and a digit shifts it by 10. Keeping only the remainder avoids a huge
                // number. For example, "AE" gives 10, then (10 × 100 + 14) % 97 = 44.
                mod = v >= 10 ? (mod * 100 + v) % 97 : (mod * 10 + v) % 97;
            }
            // A valid IBAN leaves a remainder of 1.
            return mod == 1;
        }

        // minor units (fils), signed, written with two decimals.
        public static string Amount(long minor)
        {
            // Integer division truncates toward zero, so the sign is written separately. For
            // example, 123456 gives "1234.56", -150 gives "-1.50", and -5 gives "-0.05".
            return (minor < 0 ? "-" : "") + Math.Abs(minor / 100).ToString(CultureInfo.InvariantCulture) + "."
                + (Math.Abs(minor) % 100).ToString("00", CultureInfo.InvariantCulture);
        }

        // Letters, digits, space and - / . only, trimmed, at most max characters.
        public static string Ascii(string s, int max)
        {
            StringBuilder b = new StringBuilder();
            // Characters outside the allowed set are dropped, not replaced. The result is trimmed
            // and then cut to max.
            foreach (char c in s ?? "")
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == ' ' || c == '-' || c == '/' || c == '.') b.Append(c);
            }
            string r = b.ToString().Trim();
            return r.Length > max ? r.Substring(0, max) : r;
        }

        // Left-pads with zeros to the width.
        public static string PadId(string digits, int width)
        {
            // Longer input is returned whole, never cut.
            return digits.Length < width ? new string('0', width - digits.Length) + digits : digits;
        }

        // Builds it from a LOCKED run, or reports WHY it cannot.
        public static SifResult Build(HrRun run, HrSettings s, Func<string, StaffMember> staff, Func<string, HrEmployee> file, DateTime created)
        {
            SifResult r = new SifResult();
            WpsPreset z = s.WpsLayout;
            string eol = z.Crlf ? "\r\n" : "\n";
            // This check returns at once, so an unlocked run reports only this problem and has no
            // content.
            if (run == null || !run.Locked)
            {
                r.Problems.Add(new SifProblem { Key = "hr_sif_not_final" });
                return r;
            }
            // The employer id is 1-13 digits.
            string employer = (s.WpsEmployer ?? "").Trim();
            // Digits with length 0 also rejects an empty employer id.
            if (!Digits(employer, 0) || employer.Length > 13)
                r.Problems.Add(new SifProblem { Key = "hr_sif_employer", Value = employer });
            if (!Digits(s.WpsRouting, 9))
                r.Problems.Add(new SifProblem { Key = "hr_sif_bank_routing", Value = s.WpsRouting });
            DateTime from = run.FromDay, to = run.ToDay;
            // The SCR header states a single salary month taken from the run's start, so the run
            // must lie within one calendar month.
            if (from.Year != to.Year || from.Month != to.Month)
                r.Problems.Add(new SifProblem { Key = "hr_sif_month", Value = run.From + " → " + run.To });

            // Records are collected apart from the header because the header needs Count and
            // Total, which are known only after every line.
            StringBuilder body = new StringBuilder();
            foreach (PayLine l in run.Lines)
            {
                // A MIXED line keeps its bank part.
                if (l.PayMethod == "cash" || (l.PayMethod == "mixed" && l.BankAmount <= 0))
                {
                    // A person who takes all their pay in cash is simply not on
                    // the bank file, so this is no reason to refuse to produce it:
                    // it says how many people it leaves out instead of hiding them.
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_cash", Blocking = false });
                    continue;
                }
                // The variable part is capped at the bank amount, and the fixed part is what
                // remains. For example, a bank amount of 500000 with a variable of 80000 gives ev
                // 80000 and nf 420000. A variable of 600000 gives ev 500000 and nf 0.
                long pay = l.BankAmount, ev = Math.Min(pay, l.Variable), nf = pay - ev;
                string id = (l.WpsId ?? "").Trim();
                if (!Digits(id, 0) || id.Length > 14)  // at most 14 digits
                {
                    // A rejected line is skipped with continue rather than ending the loop, so
                    // every bad line is reported in one pass. Each such problem blocks the file.
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_person_id", Value = id });
                    continue;
                }
                if (!Digits(l.WpsRouting, 9))
                {
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_agent_routing", Value = l.WpsRouting });
                    continue;
                }
                // Iban is used when present, otherwise Account. Either way it must clean to 23
                // characters, and an AE value must also pass the mod-97 check.
                string acc = CleanAccount(l.Iban.Length > 0 ? l.Iban : l.Account);
                if (acc.Length != 23 || (acc.StartsWith("AE", StringComparison.Ordinal) && !IbanOk(acc)))
                {
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_account", Value = acc });
                    continue;
                }
                // The account must also contain only digits and uppercase letters.
                foreach (char ch in acc)
                    if (!Digits(ch.ToString(), 1) && !(ch >= 'A' && ch <= 'Z'))
                    {
                        r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_account", Value = acc });
                        acc = null;
                        break;
                    }
                if (acc == null) continue;
                if (l.Net < 0)
                {
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_negative" });
                    continue;
                }
                StaffMember m = staff == null ? null : staff(l.Staff);
                HrEmployee f = file == null ? null : file(l.Staff);
                // The paid period is clipped to the joining and leaving days inside the run's
                // month. For example, a 1–31 March run with a join on 10 March and a leave on 20
                // March gives 10–20 March and 11 days.
                DateTime joined = f != null ? f.JoinedDay(m) : m != null ? HrKeys.ParseDay(m.Start) : DateTime.MinValue;
                DateTime left = f != null ? f.LeftDay : DateTime.MinValue;
                DateTime dFrom = joined != DateTime.MinValue && joined > from ? joined : from;
                DateTime dTo = left != DateTime.MinValue && left < to ? left : to;
                // This happens when someone joined after the month ended or left before it began.
                if (dTo < dFrom)
                {
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_dates" });
                    continue;
                }
                // The +1 makes both end days count.
                int days = (int)(dTo - dFrom).TotalDays + 1;
                // Half days round up, so 2.5 unpaid days becomes 3.
                int unpaid = (int)Math.Round(l.UnpaidDays, 0, MidpointRounding.AwayFromZero);

                // The same padded id goes into the EDR and EVP records, which ties them together.
                string pid = PadId(id, 14);
                // The EDR fields are id, agent routing, account, period start and end, days, fixed
                // amount, variable amount and unpaid days.
                body.Append("EDR,").Append(pid).Append(',').Append(l.WpsRouting).Append(',').Append(acc).Append(','
                    + HrKeys.Day(dFrom)).Append(',').Append(HrKeys.Day(dTo)).Append(',')
                    .Append(days.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Amount(nf)).Append(',').Append(Amount(ev)).Append(',')
                    .Append(unpaid.ToString(CultureInfo.InvariantCulture)).Append(eol);
                // The variable part split into overtime, leave encashment and the rest.
                if (z.Evp == WpsPreset.EvpAlways || (ev > 0 && z.Evp != WpsPreset.EvpOff))  // always write EVP, or when there is specific variable salary amount
                {
                    // Overtime takes the first share of the variable amount, encashment takes from
                    // what remains, and the rest is the other part. For example, ev 1000 with
                    // overtime 600 and encashed 700 gives 600, 400 and 0. The record writes four
                    // zero fields, then overtime, then other, then encashment.
                    long ev1 = ev, ev2 = Math.Min(l.Overtime, ev1), ev3 = Math.Min(l.Encashed, ev1 - ev2), ev4 = ev1 - ev2 - ev3;
                    body.Append("EVP,").Append(pid).Append(',').Append(l.WpsRouting)
                        .Append(",0.00,0.00,0.00,0.00,").Append(Amount(ev2)).Append(',').Append(Amount(ev4))
                        .Append(',').Append(Amount(ev3)).Append(eol);
                }
                r.Count++;
                r.Total += nf + ev;
            }
            // A file with no one on it is blocking.
            if (r.Count == 0) r.Problems.Add(new SifProblem { Key = "hr_sif_empty" });
            // Any blocking problem returns here, so neither Content nor FileName is set.
            foreach (SifProblem p in r.Problems) if (p.Blocking) return r;
            // The header record, with the employer padded to 13 digits.
            string hid = PadId(employer, 13);
            string count = z.CountWidth > 0
                ? r.Count.ToString(new string('0', z.CountWidth), CultureInfo.InvariantCulture)
                : r.Count.ToString(CultureInfo.InvariantCulture);
            // The SCR fields are employer, bank routing, creation date and time, salary month,
            // record count, total, currency and a reference of up to 35 characters.
            string scr = "SCR," + hid + "," + s.WpsRouting + "," + created.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + "," + created.ToString("HHmm", CultureInfo.InvariantCulture) + ","
                + from.ToString(z.MonthFormat == WpsPreset.MonthDashed ? "MM-yyyy" : WpsPreset.MonthPlain, CultureInfo.InvariantCulture)
                + "," + count + "," + Amount(r.Total) + ",AED,"
                + Ascii(s.WpsRef, 35) + eol;

            // ScrFirst puts the header before the records; otherwise it comes last.
            r.Content = z.ScrFirst ? scr + body : body + scr;
            // Employer id, creation time, then the layout's extension.
            r.FileName = hid + created.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + z.Extension;
            return r;
        }

        // The Bulk Fund Transfer file for the same staff: IBAN, type,
        // amount.
        public static string BulkTransfer(HrRun run, string remark)
        {
            // Cash lines and lines with no bank amount are left out, and the other accounts are
            // cleaned and written as they come.
            StringBuilder b = new StringBuilder("IBAN,PaymentType,Amount,EmployeeId,BeneficiaryName,Remarks\r\n");
            foreach (PayLine l in run.Lines)
            {
                if (l.PayMethod == "cash" || l.BankAmount <= 0) continue;
                string acc = CleanAccount(l.Iban.Length > 0 ? l.Iban : l.Account);
                // Only the bank amount is written, so a mixed line's cash part is not included.
                // The staff id is cut to 20 characters and the name and remark to 35.
                b.Append(acc).Append(",SAL,").Append(Amount(l.BankAmount)).Append(',')
                 .Append(Ascii(l.Staff, 20)).Append(',').Append(Ascii(l.Name, 35)).Append(',')
                 .Append(Ascii(remark, 35)).Append("\r\n");
            }
            return b.ToString();
        }

        // An Egyptian IBAN is 29 characters: the country, then 27 digits.
        public static bool EgIbanOk(string iban)
        {
            string c = CleanAccount(iban);
            // The value must be 29 characters, start with EG followed by 27 digits, and pass the
            // mod-97 check.
            return c.Length == 29 && c.StartsWith("EG", StringComparison.Ordinal) && Digits(c.Substring(2), 27) && IbanOk(c);
        }

        // What is handed to an Egyptian bank is an ordinary table: one row per employee.
        private static string Csv(string v)
        {
            // Line breaks become spaces so a value stays on one row. A value containing a comma or
            // quote is wrapped in quotes with its inner quotes doubled, so a,b is written as
            // "a,b".
            string s = (v ?? "").Replace("\r", " ").Replace("\n", " ");
            return s.IndexOfAny(new[] { ',', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        public static SifResult EgyptBank(HrRun run, string reference)
        {
            // The file is named after the run's start day.
            SifResult r = new SifResult { FileName = "salaries-" + run.From + ".csv" };
            StringBuilder b = new StringBuilder("BeneficiaryName,IBAN,Amount,Currency,PurposeCode,Reference,BankName,EmployeeId\r\n");
            // An unlocked run adds a blocking problem but the lines are still checked, so all
            // problems are reported together.
            if (!run.Locked) r.Problems.Add(new SifProblem { Key = "hr_sif_not_final" });
            foreach (PayLine l in run.Lines)
            {
                if (l.PayMethod == "cash" || l.BankAmount <= 0)
                {
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_sif_cash", Blocking = false });
                    continue;
                }
                string iban = CleanAccount(l.Iban);
                // A bad Egyptian IBAN only leaves that person out and does not block the file.
                if (!EgIbanOk(iban))
                {
                    r.Problems.Add(new SifProblem { Staff = l.Staff, Name = l.Name, Key = "hr_bank_eg_iban", Value = iban, Blocking = false });
                    continue;
                }
                b.Append(Csv(l.Name)).Append(',').Append(iban).Append(',').Append(Amount(l.BankAmount)).Append(",EGP,SALA,")
                 .Append(Csv(Ascii(reference, 35))).Append(',').Append(Csv(l.Bank)).Append(',').Append(Csv(l.Staff)).Append("\r\n");
                r.Count++; r.Total += l.BankAmount;
            }
            if (r.Count == 0) r.Problems.Add(new SifProblem { Key = "hr_sif_nobody" });
            // With nobody paid, Content stays empty and Ok is false.
            r.Content = r.Count > 0 ? b.ToString() : "";
            return r;
        }

        // The printable table, with the column names already translated
        public static TaxSection BankSheet(HrRun run, Func<string, string> t, Func<long, decimal> money)
        {
            // Every line appears in the sheet, cash ones included.
            TaxSection s = new TaxSection { Key = "bank", Title = t("hr_bank_sheet") + " " + run.From + " → " + run.To };
            s.Columns = new[] { t("hr_col_name"), t("hr_col_bank"), t("hr_col_iban"), t("hr_col_account"), t("hr_col_method"), t("hr_col_net") };
            long total = 0;
            foreach (PayLine l in run.Lines)
            {
                // Cash lines show their whole net pay, and other lines show their bank amount. The
                // total adds up the same figures.
                s.Rows.Add(new object[] { l.Name, l.Bank, l.Iban, l.Account,
                    t(l.PayMethod == "cash" ? "hr_pay_cash" : l.PayMethod == "mixed" ? "hr_pay_mixed" : "hr_pay_bank"),
                    money(l.PayMethod == "cash" ? l.Net : l.BankAmount) });
                total += l.PayMethod == "cash" ? l.Net : l.BankAmount;
            }
            s.TotalRow = new object[] { t("hr_total"), "", "", "", "", money(total) };
            return s;
        }
    }
}
