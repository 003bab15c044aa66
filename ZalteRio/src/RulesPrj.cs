/*
 * Defines project constants and rules that need no storage: setting, right, alert and source keys,
 * size limits, the PRJ- numbering, the project state machine, and the value sets for tasks, time
 * entries, costs, billing and invoices. Each Known method checks a value against its All array;
 * null is treated as an empty string and is therefore unknown. For positive numbers of up to ten
 * digits, Number and ParseNumber round-trip, so a number formatted by one parses back to the same
 * value.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    // Projects: the host-independent part. States, kinds, keys and the
    // numbering of projects; nothing here touches storage.
    public static class PrjKeys
    {
        public const string Module = "projects";
        public const string Plan = "projects";
        public const string Switch = "prj_on";
        public const string RightView = "projects";
        public const string RightManage = "prj_manage";
        public const string RightApprove = "prj_approve";
        public const string AlertLate = "prj_late";
        public const string AlertOver = "prj_over";
        public const string AlertUnbilled = "prj_unbilled";
        public const string AlertRetention = "prj_retention";
        public const string SourceInvoice = "projects.invoice";
        public const string SourcePayment = "projects.payment";

        public const string Prefix = "PRJ-";

        public const int MaxText = 500;
        public const int MaxName = 120;
        public const int MaxPhases = 40;
        public const int MaxTasks = 500;
        public const int MaxChecklist = 30;
        public const int MaxComments = 200;
        public const int MaxFiles = 30;
        public const int MaxMinutes = 1440;

        /// <summary>
        /// Pads to at least six digits, so 123 gives "PRJ-000123" while 1234567 gives "PRJ-1234567"
        /// without truncation.
        /// </summary>
        public static string Number(long no)
        {
            return Prefix + no.ToString("D6", CultureInfo.InvariantCulture);
        }

        public static long ParseNumber(string s)
        {
            string t = (s ?? "").Trim();
            // The prefix match ignores case, so "prj-42" is accepted.
            if (t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                t = t.Substring(Prefix.Length);                   // PRJ-000123 and 123 both mean it
            }
            long n;
            // NumberStyles.None rejects signs, inner spaces and separators, and the ten-character
            // cap keeps the value within long. Zero, blank or malformed text all return 0, so 0
            // means no valid number.
            return t.Length > 0 && t.Length <= 10
                && long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0
                ? n : 0;
        }

        /// <summary>
        /// Delegates to the receipt-request rules so project text is cleaned the same way.
        /// </summary>
        public static string Clean(string text, int max)
        {
            return ReceiptRequestRules.Clean(text, max);
        }
    }

    public static class PrjStates
    {
        public static readonly string[] All =
            { "quote", "active", "on_hold", "done", "cancelled" };

        public const string Quote = "quote";
        public const string Active = "active";
        public const string OnHold = "on_hold";
        public const string Done = "done";
        public const string Cancelled = "cancelled";

        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }

        /// <summary>
        /// Quote counts as open but not billable, and done is billable but not open. Cancelled is
        /// neither.
        /// </summary>
        public static bool Open(string s) { return s == Active || s == OnHold || s == Quote; }

        public static bool Billable(string s) { return s == Active || s == OnHold || s == Done; }

        // A quote becomes work or is refused, work can rest or stop, and a
        // done contract may only be reopened.
        public static bool CanMove(string from, string to)
        {
            // A move to the same state or to an unknown one is refused. Cancelled and any unknown
            // source state fall through to false, so cancelled is final.
            if (from == to || !Known(to)) return false;
            switch (from)
            {
                case Quote: return to == Active || to == Cancelled;
                case Active: return to == OnHold || to == Done || to == Cancelled;
                case OnHold: return to == Active || to == Done || to == Cancelled;
                case Done: return to == Active;
            }
            return false;
        }
    }

    public static class PrjTaskStates
    {
        public static readonly string[] All = { "todo", "doing", "review", "done" };

        public const string Todo = "todo";
        public const string Doing = "doing";
        public const string Review = "review";
        public const string Done = "done";

        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
    }

    public static class PrjTimeStates
    {
        /// <summary>
        /// Unlike the other state sets, this one has no Known check.
        /// </summary>
        public static readonly string[] All = { "open", "approved", "rejected" };

        public const string Open = "open";
        public const string Approved = "approved";
        public const string Rejected = "rejected";
    }

    public static class PrjCostKinds
    {
        public static readonly string[] All = { "expense", "material", "bill", "sub", "other" };
        /// <summary>
        /// Typed holds every kind in All except material.
        /// </summary>
        public static readonly string[] Typed = { "expense", "bill", "sub", "other" };

        public const string Expense = "expense";
        public const string Material = "material";
        public const string Bill = "bill";
        public const string Sub = "sub";
        public const string Other = "other";

        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
    }

    public static class PrjBilling
    {
        public static readonly string[] All = { "milestone", "progress", "tm" };

        public const string Milestone = "milestone";
        public const string Progress = "progress";
        public const string Tm = "tm";

        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
    }

    public static class PrjInvoiceKinds
    {
        public static readonly string[] All =
            { "milestone", "progress", "tm", "advance", "retention" };

        public const string Milestone = "milestone";
        public const string Progress = "progress";
        public const string Tm = "tm";
        public const string Advance = "advance";
        public const string Retention = "retention";

        public static bool Known(string s) { return Array.IndexOf(All, s ?? "") >= 0; }
        /// <summary>
        /// True for the kinds that match a billing method in PrjBilling; advance and retention
        /// invoices return false.
        /// </summary>
        public static bool Work(string s) { return s == Milestone || s == Progress || s == Tm; }
    }
}
