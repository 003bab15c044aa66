/*
 * Turns a job and its computed state into everything the shop prints, sends or publishes: the
 * customer ticket or shop copy as a ReceiptModel, the ready message and its WhatsApp link, the
 * public JSON record, and the list, uncollected and report tables. Every builder takes the
 * translator t and shop settings as arguments and reads no global shop state. Ticket draws its
 * rows from Details and LineNote. The shopCopy and full flags choose between masked customer data
 * and the complete record with staff notes. F, M, Q and When are the shared formatters behind all
 * of these.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalteRio {

/// <summary>
/// Everything a job puts on paper or on a line, and the one builder behind
/// the four quanta: ticket, ready-to-collect message,
/// the two sheets; all shop context passes in, nothing global.
/// </summary>
public static class JobText {

	/// <summary>t(key) with `{0}` `{1}` fills — the one place those two meet.</summary>
	public static string F(Func<string, string> t, string key, params object[] args) {
		// A null from the translator falls back to the key itself, so a missing translation prints
		// its key rather than nothing.
		string s = t(key) ?? key;
		// A malformed translation, or one with a placeholder index beyond args, throws
		// FormatException; the unfilled text is returned so one bad string cannot stop a whole
		// print.
		try { return string.Format(CultureInfo.InvariantCulture, s, args); } catch (FormatException) { return s; }
	}

	/// <summary>Money like the rest of the app reads it: dot, default digits.</summary>
	public static string M(long minor) => Fmt.Money(Money.FromMinor(minor));

	/// <summary>Milli-units for a line list — no trailing zeros.</summary>
	public static string Q(long thousandths) => Money.FromThousandths(thousandths).ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>A moment as the shop prints dates; an unset one prints nothing.</summary>
	public static string When(DateTimeOffset m, string dateFormat) => m == DateTimeOffset.MinValue ? "" : m.DateTime.ToString((dateFormat ?? "yyyy-MM-dd") + " HH:mm", CultureInfo.InvariantCulture);
	/// <summary>
	/// MinValue counts as unset and yields "". A null format falls back to yyyy-MM-dd, and the time
	/// is always appended, so "dd.MM.yyyy" becomes "dd.MM.yyyy HH:mm". The DateTimeOffset overload
	/// above prints the offset's own clock time without converting it.
	/// </summary>
	public static string When(DateTime d, string dateFormat) => d == DateTime.MinValue ? "" : d.ToString((dateFormat ?? "yyyy-MM-dd") + " HH:mm", CultureInfo.InvariantCulture);

	/// <summary>A public link a feed hands out shows the last four digits at most.</summary>
	public static string MaskPhone(string phone) {
		// Only digits are kept, so spaces, dashes and a leading plus never count toward the four.
		string d = PhoneRules.Digits(phone);
		// For example, "0123456789" gives "…6789". Four or fewer digits are returned unmasked.
		return d.Length > 4 ? "…" + d.Substring(d.Length - 4) : d;
	}

	/// <summary>Template name through its locale key.</summary>
	public static string TemplateName(string template, Func<string, string> t) => t("job_tpl_" + JobKeys.CleanTemplate(template));

	/// <summary>One line's group words in the fixed order — the ticket, the why-not note, the order draft.</summary>
	public static string LineNote(JobLine l, Func<string, string> t) {
		// Words come in a fixed order: translated tags first, then the express word, then the
		// free-text note untranslated.
		List<string> w = new List<string>();
		foreach (string c in l.Tags) w.Add(JobSettings.Word("job_tag_", c, t));
		if (l.Express) w.Add(t("job_express"));
		if (l.Note.Length > 0) w.Add(l.Note);
		// An empty list joins to "", which callers test with Length before adding separators.
		return string.Join(" · ", w.ToArray());
	}

	/// <summary>A registration/measurement row: label + value, nothing when the value is empty (only what was taken is printed).</summary>
	public static List<string[]> Details(Job j, Func<string, string> t, bool full) {
		List<string[]> d = new List<string[]>();
		// Empty or null values are dropped, so a field nobody filled leaves no labelled blank row.
		Action<string, string> add = delegate(string k, string v) { if (v != null && v.Length > 0) d.Add(new string[] { t(k), v }); };
		if (j.Template == "repair") {
			// The three parts are joined with spaces and trimmed. If only brand and model are set,
			// the leading space disappears.
			string dev = (j.Field("device") + " " + j.Field("brand") + " " + j.Field("model")).Trim();
			add("job_f_device", dev);
			string serial = j.Field("serial");
			// The customer copy shows a serial longer than four characters as its last four, for
			// example "ABC12345" becomes "…2345". Shorter serials and the full copy print as
			// stored.
			add("job_f_serial", full || serial.Length <= 4 ? serial : "…" + serial.Substring(serial.Length - 4));
			add("job_f_fault", j.Field("fault"));
			if (full) {
				// Condition and accessories are stored as joined code lists and are turned into
				// words only for the full copy.
				add("job_f_condition", Words("job_tag_", j.Field("condition"), t));
				add("job_f_accessories", Words("job_acc_", j.Field("accessories"), t));
			}
		} else if (j.Template == "tailoring") {
			add("job_f_garment", JobSettings.Word("job_g_", j.Field("garment"), t));
			string fabric = j.Field("fabric");
			// Only the codes "own" and "stock" are translated; any other fabric text prints as
			// entered.
			add("job_f_fabric", fabric == "own" ? t("job_fabric_own") : fabric == "stock" ? t("job_fabric_stock") : fabric);
			// Every 'T' becomes a space, so a date'T'time value prints as date and time.
			if (j.Field("fitting").Length > 0) add("job_f_fitting", j.Field("fitting").Replace('T', ' '));
			if (full) {
				add("job_f_mset", j.Field("mset"));
				add("job_f_measures", j.Field("measures"));
				add("job_f_style", j.Field("style"));
			}
		}
		return d;
	}

	/// <summary>
	/// Splits a joined code list with JobSettings.Split and translates each code under the given
	/// prefix, joining the results with commas.
	/// </summary>
	public static string Words(string prefix, string joined, Func<string, string> t) {
		List<string> w = new List<string>();
		foreach (string c in JobSettings.Split(joined)) w.Add(JobSettings.Word(prefix, c, t));
		return string.Join(", ", w.ToArray());
	}

	/// <summary>
	/// The order/deposit ticket or, with shopCopy, the job sheet — the
	/// slim version of it: the same ReceiptModel, the same five lanes, the
	/// pairs the machine reads.
	/// </summary>
	public static ReceiptModel Ticket(JobState st, JobSettings s, JobTicketShop shop, Func<string, string> t, bool shopCopy) {
		Job j = st.Job;
		ReceiptModel m = new ReceiptModel();
		m.Kind = "JOB";
		m.Rtl = shop.Rtl;
		m.Currency = shop.Currency ?? "";
		// Shown is the grouped number; Provisional depends on the raw Number, and an empty Number
		// also adds the provisional footer line further down.
		m.Number = j.Shown;                     // grouped — what the shop reads on the door
		m.Provisional = j.Number.Length == 0;

		m.Header.Shop = shop.Name ?? "";
		m.Header.Lines.AddRange(shop.Header);
		// The customer ticket's title names the template, while the shop copy uses a fixed title.
		m.Header.Title = shopCopy ? t("job_shop_copy") : F(t, "job_ticket_title", TemplateName(j.Template, t));

		m.Meta.Add(ReceiptRow.PairOf("number", t("job_no"), j.Shown, "body", true));
		m.Meta.Add(ReceiptRow.PairOf("time", t("job_received"), When(j.Moment, shop.DateFormat), "body", true));
		// The customer ticket carries only the first name and a masked phone; the shop copy
		// carries both in full.
		m.Meta.Add(ReceiptRow.PairOf("customer", t("job_customer"), shopCopy ? j.Name : j.FirstName, "body", false));
		m.Meta.Add(ReceiptRow.PairOf("phone", t("job_phone"), shopCopy ? j.Phone : MaskPhone(j.Phone), "body", true));
		// A due row appears only when a due time is set, and a pieces row only when the count is
		// positive.
		if (j.DueTime != DateTime.MinValue) m.Meta.Add(ReceiptRow.PairOf("due", t("job_due"), When(j.DueTime, shop.DateFormat), "body", true));
		if (st.Pieces > 0) m.Meta.Add(ReceiptRow.PairOf("pieces", t("job_pieces"), st.Pieces.ToString(CultureInfo.InvariantCulture), "body", true));
		if (j.Express) m.Meta.Add(ReceiptRow.TextOf("express", t("job_express") + (j.ExpressPct > 0 ? " +" + j.ExpressPct.ToString(CultureInfo.InvariantCulture) + "%" : ""), "body"));
		// The full details come only on the shop copy, passed through the full flag.
		foreach (string[] r in Details(j, t, shopCopy)) m.Meta.Add(ReceiptRow.PairOf("detail", r[0], r[1], "small", false));
		if (shopCopy) {
			// The shop copy's own notes
			if (j.StaffName.Length > 0) m.Meta.Add(ReceiptRow.PairOf("staff", t("job_staff"), j.StaffName, "body", false));
			if (j.Priority != "normal") m.Meta.Add(ReceiptRow.PairOf("priority", t("job_priority"), t("job_prio_" + j.Priority), "body", false));
			if (j.Rack.Length > 0) m.Meta.Add(ReceiptRow.PairOf("rack", t("job_rack"), j.Rack, "body", false));
			if (j.Note.Length > 0) m.Meta.Add(ReceiptRow.PairOf("note", t("job_note"), j.Note, "small", false));
			// Repair shop copies always carry the passcode note, even when no passcode field
			// exists.
			if (j.Template == "repair") m.Meta.Add(ReceiptRow.TextOf("passcode", t("job_passcode_note"), "small"));
		}

		m.Columns.Item = t("job_col_item"); m.Columns.Qty = t("job_col_qty"); m.Columns.Price = t("job_col_price"); m.Columns.Total = t("job_col_total");
		for (int i = 0; i < j.Lines.Count; i++) {
			JobLine l = j.Lines[i];
			ReceiptItem it = new ReceiptItem { Name = l.Name, Qty = Q(l.Qty), Price = M(l.Price), Total = M(l.Total), Modifiers = LineNote(l, t) };
			// On the shop copy, piece labels are appended after any line note, separated by " · ".
			if (shopCopy && l.Pieces.Count > 0) it.Modifiers = (it.Modifiers.Length > 0 ? it.Modifiers + " · " : "") + string.Join(" ", l.Pieces.ToArray());
			// The index check guards against a Collected array shorter than Lines. For example,
			// Collected[i] = 2500 thousandths prints as "2.5" through Q.
			if (st.AnyCollected && i < st.Collected.Length && st.Collected[i] > 0) it.Modifiers = (it.Modifiers.Length > 0 ? it.Modifiers + " · " : "") + F(t, "job_collected_n", Q(st.Collected[i]));
			m.Lines.Add(it);
		}
		// The estimate shows only when there are no priced lines yet.
		if (j.Lines.Count == 0 && j.Estimate > 0) m.Totals.Add(ReceiptRow.PairOf("estimate", t("job_estimate"), M(j.Estimate), "body", true));
		if (st.Total > 0) {
			m.Totals.Add(ReceiptRow.PairOf("total", t("job_total"), M(st.Total), "big", true));
			// The VAT note needs both the flag and a positive rate, and prints only under a
			// positive total.
			if (st.VatAdded && st.VatPct > 0) m.Totals.Add(ReceiptRow.TextOf("vat_note", F(t, "job_vat_added", st.VatPct.ToString("0.##", CultureInfo.InvariantCulture)), "small"));
		}
		if (st.CollectedTotal > 0) m.Totals.Add(ReceiptRow.PairOf("collected", t("job_collected_value"), M(st.CollectedTotal), "body", true));
		if (j.Deposit > 0) m.Totals.Add(ReceiptRow.PairOf("deposit", t("job_deposit_paid"), M(j.Deposit), "body", true));
		// The balance also prints when the total is zero but a deposit is still held.
		if (st.Total > 0 || st.DepositLeft > 0) m.Totals.Add(ReceiptRow.PairOf("balance", t("job_balance"), M(st.Balance), "big", true));

		// Carriage returns are stripped before splitting, so CRLF and LF terms both yield clean
		// lines. Blank lines are dropped and the rest are trimmed.
		string[] terms = (s.Terms ?? "").Replace("\r", "").Split('\n');
		foreach (string ln in terms) if (ln.Trim().Length > 0) m.Footer.Lines.Add(ln.Trim());
		if (j.WarrantyDays > 0) m.Footer.Lines.Add(F(t, "job_warranty_line", j.WarrantyDays));
		if (m.Provisional) m.Footer.Lines.Add(t("job_provisional_line"));
		// A tracking URL becomes a stamp link with a label, which the renderer can print as a QR
		// code.
		if (!string.IsNullOrEmpty(shop.TrackUrl)) { m.Footer.StampLink = shop.TrackUrl; m.Footer.StampLabel = t("job_track_qr"); }
		// The shop copy gets no thanks line; null marks it absent.
		m.Footer.Thanks = shopCopy ? null : t("job_ticket_keep");
		return m;
	}

	/// <summary>One-liner: the shop's words, its name, the track link, balance when one is due.</summary>
	public static string ReadyMessage(JobState st, string shopName, string trackUrl, Func<string, string> t) {
		Job j = st.Job;
		StringBuilder sb = new StringBuilder();
		// Placeholders are {0} for the first name, or a generic word when it is empty, {1} for the
		// shown number and {2} for the shop name.
		sb.Append(F(t, "job_msg_ready", j.FirstName.Length > 0 ? j.FirstName : t("job_msg_customer"), j.Shown, shopName ?? ""));
		// The balance sentence is added only when something is still owed.
		if (st.Balance > 0) sb.Append(' ').Append(F(t, "job_msg_balance", M(st.Balance)));
		// The tracking link goes on its own line after the message.
		if (!string.IsNullOrEmpty(trackUrl)) sb.Append('\n').Append(F(t, "job_msg_track", trackUrl));
		return sb.ToString();
	}

	/// <summary>
	/// The subject is filled with {0} as the shown number and {1} as the shop name.
	/// </summary>
	public static string ReadySubject(Job j, string shopName, Func<string, string> t) => F(t, "job_mail_subject", j.Shown, shopName ?? "");

	/// <summary>
	/// wa.me for the ready message: impossible to open on a sample
	/// number; a number that won't make an international shape
	/// hands back "" so the button says so instead of opening nothing.
	/// </summary>
	public static string WhatsAppLink(string phone, string text, CountryPack c) {
		// Sample phones return "" so no message is ever opened to a demo contact.
		if (SampleContacts.IsSamplePhone(phone)) return "";
		// With no country given, CountryPacks.Home decides the dialling prefix.
		string i = PhoneRules.International(phone ?? "", c ?? CountryPacks.Home);
		// Fewer than eight characters is not taken as a usable international number; the empty
		// result lets the button report that.
		if (i.Length < 8) return "";
		// The message text is escaped with Uri.EscapeDataString so spaces, newlines and ampersands
		// survive in the query.
		return "https://wa.me/" + i + (string.IsNullOrEmpty(text) ? "" : "?text=" + Uri.EscapeDataString(text));
	}

	/// <summary>The public record — the page, offline copies and the ask flow.</summary>
	public static JsonObj PublicJson(JobState st, JobSettings s, Func<string, string> t) {
		Job j = st.Job;
		List<object> steps = new List<object>();
		// The steps list follows the shop's configured flow, and "collected" is always appended as
		// the final step.
		foreach (string code in s.Flow) steps.Add(JsonText.Obj().Set("code", code).Set("name", s.StatusName(code, t)));
		steps.Add(JsonText.Obj().Set("code", "collected").Set("name", s.StatusName("collected", t)));
		// balance is published as 0 whenever the total is not positive.
		JsonObj o = JsonText.Obj()
			.Set("number", j.Shown).Set("tpl", j.Template).Set("tpl_name", TemplateName(j.Template, t))
			.Set("status", j.Status).Set("status_name", s.StatusName(j.Status, t))
			.Set("first_name", j.FirstName).Set("due", j.Due).Set("balance", st.Total > 0 ? st.Balance : 0)
			.Set("total", st.Total).Set("pieces", st.Pieces).Set("pieces_left", st.PiecesLeft).Set("partly", st.Partly)
			.Set("steps", steps).Set("received", j.At);
		// ready_at is published only while the job is ready and the moment was recorded.
		if (j.Status == "ready") {
			DateTimeOffset ra = j.ReadyAt;
			if (ra != DateTimeOffset.MinValue) o.Set("ready_at", Stamps.Iso(ra));
		}
		// The estimate is exposed only for a repair awaiting approval with a positive estimate.
		if (j.Template == "repair" && j.Approval == "pending" && j.Estimate > 0) o.Set("estimate", j.Estimate);
		return o;
	}

	// ---- the lists and reports -------------------------------------------------

	/// <summary>One row per job — phone shows in full.</summary>
	public static TaxSection ListSection(IEnumerable<JobState> states, JobSettings s, Func<string, string> t, Func<DateTime, string> date, DateTimeOffset now) {
		TaxSection sec = new TaxSection { Key = "jobs", Title = t("job_list_title") };
		sec.Columns = new string[] { t("job_no"), t("job_received"), t("job_customer"), t("job_phone"), t("job_status"), t("job_due"), t("job_staff"), t("job_total"), t("job_deposit_held"), t("job_balance") };
		long tot = 0, dep = 0, bal = 0;
		foreach (JobState st in states) {
			Job j = st.Job;
			// The status gets an overdue suffix from JobRules.Overdue. The due cell uses the
			// caller's date format plus HH:mm, or "" when the due time is unset.
			sec.Rows.Add(new object[] { j.Shown, date(j.Moment.DateTime), j.Name, j.Phone, s.StatusName(j.Status, t) + (JobRules.Overdue(j, now.DateTime) ? " (" + t("job_overdue") + ")" : ""), j.DueTime == DateTime.MinValue ? "" : date(j.DueTime) + " " + j.DueTime.ToString("HH:mm", CultureInfo.InvariantCulture), j.StaffName, Money.FromMinor(st.Total), Money.FromMinor(st.DepositLeft), Money.FromMinor(st.Balance) });
			// The footer sums are built from the same per-row values, so they always match the
			// rows.
			tot += st.Total; dep += st.DepositLeft; bal += st.Balance;
		}
		// One label, six blanks and three money cells line up with the ten columns.
		sec.TotalRow = new object[] { t("job_total"), "", "", "", "", "", "", Money.FromMinor(tot), Money.FromMinor(dep), Money.FromMinor(bal) };
		return sec;
	}

	/// <summary>The uncollected list — jobs in an aging bucket, the bucket named.</summary>
	public static TaxSection UncollectedSection(IEnumerable<JobState> states, JobSettings s, Func<string, string> t, Func<DateTime, string> date, DateTimeOffset now) {
		TaxSection sec = new TaxSection { Key = "uncollected", Title = t("job_uncollected_title") };
		sec.Columns = new string[] { t("job_no"), t("job_customer"), t("job_phone"), t("job_ready_since"), t("job_days_waiting"), t("job_age"), t("job_rack"), t("job_deposit_held"), t("job_balance") };
		foreach (JobState st in states) {
			// Waiting days map to an aging bucket, and bucket 0 means the job is not yet old
			// enough to list.
			int w = JobRules.WaitingDays(st, now);
			int bucket = JobRules.Bucket(w);
			if (bucket == 0) continue;
			Job j = st.Job;
			// The bucket number fills the age label through job_age_n.
			sec.Rows.Add(new object[] { j.Shown, j.Name, j.Phone, date(j.ReadyAt.DateTime), w, F(t, "job_age_n", bucket), j.Rack, Money.FromMinor(st.DepositLeft), Money.FromMinor(st.Balance) });
		}
		return sec;
	}

	public static List<TaxSection> ReportSections(JobReport r, Func<string, string> t, DateTime from, DateTime to, Func<DateTime, string> date) {
		// Pairs marks the summary as a two-column label and value table headed by the date range.
		TaxSection sum = new TaxSection { Key = "summary", Title = t("job_report_title") + " " + date(from) + " – " + date(to), Pairs = true };
		sum.Columns = new string[] { t("job_r_item"), t("job_r_value") };
		sum.Rows.Add(new object[] { t("job_r_received"), r.Received });
		sum.Rows.Add(new object[] { t("job_r_received_value"), Money.FromMinor(r.ReceivedValue) });
		sum.Rows.Add(new object[] { t("job_r_ready"), r.Ready });
		sum.Rows.Add(new object[] { t("job_r_collected"), r.Collected });
		sum.Rows.Add(new object[] { t("job_r_collected_value"), Money.FromMinor(r.CollectedValue) });
		sum.Rows.Add(new object[] { t("job_r_cancelled"), r.Cancelled });
		// Turnaround hours are cast to decimal and rounded to one place, so 12.46 shows as 12.5.
		sum.Rows.Add(new object[] { t("job_r_turnaround"), Math.Round((decimal)r.TurnaroundHours, 1) });
		sum.Rows.Add(new object[] { t("job_r_open"), r.Open });
		sum.Rows.Add(new object[] { t("job_r_overdue"), r.Overdue });
		sum.Rows.Add(new object[] { t("job_r_waiting"), r.Waiting });
		sum.Rows.Add(new object[] { t("job_r_deposits"), Money.FromMinor(r.DepositsHeld) });
		// The 30, 60 and 90 keys must exist in both Uncollected and UncollectedValue; each cell
		// shows a count and a money value.
		foreach (int bucket in new int[] { 30, 60, 90 }) sum.Rows.Add(new object[] { F(t, "job_age_n", bucket), r.Uncollected[bucket].ToString() + " · " + Fmt.Money(Money.FromMinor(r.UncollectedValue[bucket])) });

		TaxSection staff = new TaxSection { Key = "staff", Title = t("job_r_by_staff") };
		staff.Columns = new string[] { t("job_staff"), t("job_r_received"), t("job_r_collected"), t("job_r_collected_value") };
		// A staff row with an empty name is shown under the no-staff label.
		foreach (JobReport.StaffRow sr in r.ByStaff) staff.Rows.Add(new object[] { sr.Name.Length > 0 ? sr.Name : t("job_staff_none"), sr.Received, sr.Collected, Money.FromMinor(sr.Value) });

		// The summary always comes before the per-staff table.
		return new List<TaxSection> { sum, staff };
	}
}
}
