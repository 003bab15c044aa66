namespace ZalteRio
{
    /// <summary>Setting keys and defaults of the staff surface.</summary>
    public static class StaffKeys
    {
        /// <summary>Turns the staff surface on.</summary>
        public const string Switch = "feat_staff";

        /// <summary>Also turns on clock-ins, breaks and the timesheet.</summary>
        public const string Attendance = "staff_attendance";

        /// <summary>Also turns on the pay roll and commission.</summary>
        public const string Pay = "staff_pay";

        /// <summary>Minutes of grace before a late start or an early end counts. Whole minutes,
        /// default 5.</summary>
        public const string Grace = "stf_grace";

        /// <summary>The length of one paid day, in hours. Default 8; overtime is the day's excess
        /// over this.</summary>
        public const string OvertimeHours = "stf_ot_daily";
        /// <summary>
        /// Grace is whole minutes: with 5, a start 4 minutes late is not flagged as late.
        /// </summary>
        public const int DefaultGrace = 5;
        /// <summary>
        /// A day's hours beyond this count as overtime: 10 hours worked gives 2 of overtime.
        /// </summary>
        public static readonly decimal DefaultOvertimeHours = 8m;

        /// <summary>When on, sales are attributed to a person.</summary>
        public const string SellerSwitch = "stf_seller";

        /// <summary>The commission rules.</summary>
        public const string Rules = "stf_comm";
    }
}
