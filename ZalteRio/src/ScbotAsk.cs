/*
 * Holds the fixed string values for the assistant's question kinds and answer breakdowns, with
 * checks that an incoming value is one of them. An intent counts as known only if it appears in
 * Priority, which lists all 32 intent constants. The breakdown check compares against its five
 * constants directly.
 */
using System;

namespace ZalteRio
{
    /// <summary>
    /// The question kinds the point-of-sale assistant can put to the
    /// analysis side, and the order in which they are tried.
    /// </summary>
    public static class AskIntents
    {
        /// <summary>
        /// Callers must pass these values exactly as written here, because both Known checks use
        /// case-sensitive ordinal equality.
        /// </summary>
        public const string Sales = "sales";
        public const string Compare = "compare";
        public const string Top = "top";
        public const string Slow = "slow";
        public const string Profit = "profit";
        public const string Low = "low";
        public const string Expiring = "expiring";
        public const string Owed = "owed";
        public const string Suppliers = "suppliers";
        public const string Drawer = "drawer";
        public const string Refunds = "refunds";
        public const string Receipt = "receipt";
        public const string Product = "product";
        public const string Open = "open";
        public const string Alerts = "alerts";
        public const string Help = "help";
        public const string Move = "move";
        public const string WhTransit = "wh_transit";
        public const string WhBatch = "wh_batch";
        public const string HrLate = "hr_late";
        public const string HrLeave = "hr_leave";
        public const string HrDocs = "hr_docs";
        public const string HrPayroll = "hr_payroll";
        public const string HrOvertime = "hr_overtime";
        public const string HrLabour = "hr_labour";
        public const string ProcWaiting = "proc_waiting";
        public const string ProcLate = "proc_late";
        public const string Projects = "projects";
        public const string Assets = "assets";
        public const string Subscriptions = "subscriptions";
        public const string Expenses = "expenses";
        public const string Crm = "crm";

        /// <summary>
        /// Searches Priority rather than a separate set, so a new intent constant is reported
        /// unknown until it is also added to Priority. "Sales" or null returns false; "sales"
        /// returns true.
        /// </summary>
        public static bool Known(string i) => Array.IndexOf(Priority, i) >= 0;

        /// <summary>
        /// The staff-related intents.
        /// </summary>
        public static readonly string[] Hr =
        {
            HrLate, HrLeave, HrDocs, HrPayroll, HrOvertime, HrLabour,
        };

        /// <summary>
        /// Every known intent, most specific first.
        /// </summary>
        public static readonly string[] Priority =
        {
            Receipt, Compare, Alerts, ProcWaiting, ProcLate, Projects, Assets,
            Expenses, Crm, Subscriptions, HrLabour, HrPayroll, HrOvertime,
            HrDocs, HrLeave, HrLate, Expiring, Suppliers, Owed, Drawer,
            Refunds, WhBatch, WhTransit, Move, Product, Low, Slow, Top,
            Profit, Open, Sales, Help,
        };
    }

    /// <summary>
    /// The ways an answer may be broken down; empty means no breakdown.
    /// </summary>
    public static class AskBreaks
    {
        /// <summary>
        /// Because no breakdown is the empty string, an empty value passes Known while a null value
        /// fails it.
        /// </summary>
        public const string None = "";
        public const string Tender = "tender";
        public const string Branch = "branch";
        public const string Cashier = "cashier";
        public const string Hour = "hour";

        /// <summary>
        /// Uses string ==, so null compares unequal to every constant and yields false. For
        /// example, "hour" is true, "Hour" is false and "" is true.
        /// </summary>
        public static bool Known(string b) =>
            b == None || b == Tender || b == Branch || b == Cashier || b == Hour;
    }
}
