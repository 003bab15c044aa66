using System;

namespace ZalteRio
{
    // The single "am I allowed to sell?" answer, computed once so every
    // screen gets the same one.
    public class LicenseStatus
    {
        public LicenseMode Mode;
        public int DaysLeft;              // meaningful when Mode == Trial
        public LicenseTier Tier = LicenseTier.Full;
        /// <summary>
        /// The code sent back in order to get a paid unlock.
        /// </summary>
        public string RequestCode;        // send this back to get a paid unlock
        public DateTime FirstRun;
        public DateTime TrialEnd;
        public bool Extended;
        public DateTime SeenAt;
    }
}
