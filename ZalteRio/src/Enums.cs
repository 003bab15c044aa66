/*
 * Collects shared codes: string constants for report periods and delivery feature keys, plus enums
 * for payment attempt results, catalog states, edit keys and email check verdicts. The string
 * constants carry stored or transmitted values, so changing one changes what is matched elsewhere.
 */
namespace ZalteRio
{
    public static class AskPeriods
    {
        public const string Today = "today";
        public const string Yesterday = "yesterday";
        public const string DayBefore = "day_before";
        public const string Week = "week";
        public const string LastWeek = "last_week";
        public const string Month = "month";
        public const string LastMonth = "last_month";
        /// <summary>
        /// These two are prefixes, not whole period values.
        /// </summary>
        public const string DayPrefix = "d";
        public const string LastNPrefix = "n";
    }

    /// <summary>
    /// Outcomes of a payment attempt, including states where the result is not yet known.
    /// </summary>
    public enum AttemptState
    {
        Approved,
        Declined,
        Cancelled,
        Expired,
        NotSent,
        Unknown,
        AskCashier,
        Pending,
        InFlight,
        Blocked,
        Unmatched,
        Refused
    }

    /// <summary>
    /// Status values for the catalog, from success through access, trial and upload failures.
    /// </summary>
    public enum CatalogState
    {
        Ok,
        Cancelled,
        Offline,
        Unreachable,
        NotApproved,
        TrialEnded,
        Blocked,
        BadCode,
        TrialNewCap,
        TrialRate,
        Busy,
        NoUpload,
        NoUploadAfterRetry,
        UploadFailed,
        NotReady,
        Unknown
    }

    public static class DeliveryKeys
    {
        public const string Switch = "feat_delivery";
        public const string Tagging = "order_channels";
        public const string Desk = "delivery_desk";
        public const string Drivers = "dlv_drivers";
    }

    /// <summary>
    /// Other is listed first, so it is the value of an uninitialised EditKey.
    /// </summary>
    public enum EditKey
    {
        Other,
        Backspace,
        Delete
    }

    /// <summary>
    /// Ok is listed first, so it is the default verdict.
    /// </summary>
    public enum EmailVerdict
    {
        Ok,
        Suggest,
        Error
    }
}
