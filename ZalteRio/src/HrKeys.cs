using System;
using System.Globalization;

namespace ZalteRio
{
    // Keys and paths of the human-resources module; the constants live in one place. Every *switch*
    // is a plain `Settings` row; every *list* is a JSON object inside a single setting (a taxonomy or
    // a schedule is always read and edited whole, so one row is the cheapest store).
    public static class HrKeys
    {
        // The module switch.
        public const string Switch = "feat_hr";
        // Plan-file slugs: the attendance area and the payslip area.
        public const string PlanFile = "staff_attendance";
        /// <summary>
        /// Plan-file slugs name storage areas and are not Settings keys, so they stay out of
        /// AllKeys.
        /// </summary>
        public const string PlanPay = "staff_pay";
        // Alert kind raised by the daily reminders.
        public const string AlertKind = "hr_reminder";

        // ---------- per-user rights ----------

        // Owners always pass. `hr_view` is implied by `hr_manage` or `hr_payroll`.
        public const string RView = "hr_view";
        public const string RManage = "hr_manage";
        public const string RPayroll = "hr_payroll";
        /// <summary>
        /// The order here is the order ToJson writes rights, and Parse drops anything not listed.
        /// </summary>
        public static readonly string[] Rights = { RView, RManage, RPayroll };

        // Every HR `Settings` key, switches and lists alike, so a new key must land here too.
        public static readonly string[] AllKeys = { KOn, KAccess, KLeave, KHolidays, KWeekend, KOt1,
            KOt2, KOtDay, KDayBasis, KDedUnpaid, KDedAbsent, KDedLate, KDedOn, KComm, KAdvDefault,
            KExpense, KWpsEmployer, KWpsRouting, KWpsRef, KWpsEvp, KRemWindows, KRemDates, KHolidayOt,
            KWpsBank, KWpsScr, KWpsMonth, KWpsExt, KNotify, KNotifyCh, KRemLeave,
            KRetainDays, KWeekStart, KRules, KRestMin, KWeekMax, KGeo, KMobile, KSelfie, KKioskQr, KProrata,
            KRtTax, KRtSi, KTaxMethod, KDedCap, KLoanCap, KTwoPerson, KVarPct, KJournal,
            KTipSource, KTipRule, KTipPoints, KCommScheme, KSelf, KEscalate,
            KDelegates, KLabourPct, KSplh, KOpenGrace, KApi,
            KLetterhead, KLetterTpl, KChecklistTpl, KReviewScale,
            KHiring, KHiringRoles, KHiringText, KHiringKeep, KRtEos, KRtEmi, KEmiSector };

        // ---------- keys ----------

        public const string KOn = "hr_on";                 // "0"/"1" — structure on at all
        /// <summary>
        /// This key stores the JSON read by HrAccess.Parse and written by ToJson.
        /// </summary>
        public const string KAccess = "hr_access";         // per-user rights JSON
        public const string KLeave = "hr_leave";           // leave types JSON
        public const string KHolidays = "hr_holidays";     // holidays JSON
        /// <summary>
        /// These numbers follow .NET DayOfWeek, where Sunday is 0, and are compared with
        /// (int)d.DayOfWeek.
        /// </summary>
        public const string KWeekend = "hr_weekend";       // comma-separated DayOfWeek numbers
        public const string KOt1 = "hr_ot1";
        public const string KOt2 = "hr_ot2";
        public const string KOtDay = "hr_ot_day";
        public const string KDayBasis = "hr_day_basis";
        public const string KDedUnpaid = "hr_ded_unpaid";
        public const string KDedAbsent = "hr_ded_absent";
        public const string KDedLate = "hr_ded_late";
        public const string KDedOn = "hr_ded_on";
        public const string KComm = "hr_comm";
        public const string KAdvDefault = "hr_adv_default";
        public const string KExpense = "hr_expense";
        public const string KWpsEmployer = "hr_wps_employer";
        public const string KWpsRouting = "hr_wps_routing";
        public const string KWpsRef = "hr_wps_ref";
        public const string KWpsEvp = "hr_wps_evp";
        public const string KRemWindows = "hr_rem_windows";
        public const string KRemDates = "hr_rem_dates";
        public const string KHolidayOt = "hr_holiday_ot";
        public const string KWpsBank = "hr_wps_bank";
        public const string KWpsScr = "hr_wps_scr";
        public const string KWpsMonth = "hr_wps_month";
        public const string KWpsExt = "hr_wps_ext";
        public const string KNotify = "hr_notify";
        public const string KNotifyCh = "hr_notify_ch";
        public const string KRemLeave = "hr_rem_leave";
        public const string KRetainDays = "hr_retain_days";
        public const string KWeekStart = "hr_week_start";
        public const string KRules = "hr_rules";
        public const string KRestMin = "hr_rest_min";
        public const string KWeekMax = "hr_week_max";
        public const string KGeo = "hr_geo";
        public const string KMobile = "hr_mobile";
        public const string KSelfie = "hr_selfie";
        public const string KKioskQr = "hr_kiosk_qr";
        public const string KProrata = "hr_prorata";
        public const string KRtTax = "hr_rt_tax";
        public const string KRtSi = "hr_rt_si";
        public const string KTaxMethod = "hr_tax_method";
        public const string KDedCap = "hr_ded_cap";
        public const string KLoanCap = "hr_loan_cap";
        public const string KTwoPerson = "hr_two_person";
        public const string KVarPct = "hr_var_pct";
        public const string KJournal = "hr_journal";
        public const string KTipSource = "hr_tip_source";
        public const string KTipRule = "hr_tip_rule";
        public const string KTipPoints = "hr_tip_points";
        public const string KCommScheme = "hr_comm_scheme";
        public const string KSelf = "hr_self";
        public const string KEscalate = "hr_escalate_days";
        public const string KDelegates = "hr_delegates";
        public const string KLabourPct = "hr_labour_pct";
        public const string KSplh = "hr_splh";
        public const string KOpenGrace = "hr_open_grace";
        public const string KApi = "hr_api";
        public const string KRtEos = "hr_rt_eos";
        public const string KRtEmi = "hr_rt_emi";
        public const string KEmiSector = "hr_emi_sector";
        public const string KLetterhead = "hr_letterhead";
        public const string KLetterTpl = "hr_letter_tpl";
        public const string KChecklistTpl = "hr_checklist_tpl";
        public const string KReviewScale = "hr_review_scale";
        // Applicant tracker settings, carried by the backup catalogue.
        public const string KHiring = "hr_hiring";
        public const string KHiringRoles = "hr_hiring_roles";
        public const string KHiringText = "hr_hiring_text";
        public const string KHiringKeep = "hr_hiring_keep";

        // ---------- pure helpers ----------

        // A day is stored and carries as `yyyy-MM-dd`, so its business day never moves with a timezone.
        public static string Day(DateTime d)
        {
            // An unset day is stored as an empty string rather than 0001-01-01, and ParseDay turns
            // it back into MinValue.
            return d == DateTime.MinValue ? "" : d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static DateTime ParseDay(string s)
        {
            DateTime d;
            // The exact invariant format rejects any other layout or a time part, returning
            // MinValue. Callers treat MinValue as unset throughout.
            return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out d) ? d.Date : DateTime.MinValue;
        }

        public static string Cut(string s, int max)
        {
            // This delegates so that HR text is trimmed by the same rule as staff records.
            return StaffMember.Cut(s, max);
        }
    }
}
