/*
 * Names the attendance setting keys, alert names and stored code words, and Invalid checks a
 * setting's text, returning null for an acceptable value and a short range message otherwise.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    // Setting keys, alert names and code values of the attendance module.
    public static class AttKeys
    {
        /// <summary>
        /// Setting keys; each one is listed in AllKeys and handled by Invalid.
        /// </summary>
        public const string KOn = "att_on";
        public const string KDedupe = "att_dedupe_sec";
        public const string KPhotos = "att_photos";
        public const string KPhotoDays = "att_photo_days";
        public const string KDayStart = "att_day_start";
        public const string KFutureMin = "att_future_min";
        public const string KOfflineMin = "att_offline_min";

        public const string AlertOffline = "att_offline";
        public const string AlertNobodyIn = "att_nobody_in";
        public const string AlertUnclocked = "att_unclocked";

        /// <summary>
        /// Verify methods; AttFiles.VerifyOf returns these, plus the literal "card".
        /// </summary>
        public const string ViaFinger = "fingerprint";
        public const string ViaFace = "face";
        public const string ViaPalm = "palm";
        public const string ViaPassword = "password";
        public const string ViaDevice = "device";

        public const string RoutePush = "push";
        public const string RouteBridge = "bridge";
        /// <summary>
        /// Same text that AttFiles.Parse writes as a punch's Source.
        /// </summary>
        public const string RouteFile = "file";
        public const string RouteHook = "hook";

        /// <summary>
        /// Meanings lists all five of these values.
        /// </summary>
        public const string MeanStatus = "status";
        public const string MeanInOnly = "in";
        public const string MeanOutOnly = "out";
        public const string MeanFirstLast = "first_last";
        public const string MeanAlternate = "alternate";

        public const string StNew = "new";
        public const string StWaiting = "waiting";
        public const string StOk = "ok";
        public const string StBlocked = "blocked";

        public static string Invalid(string key, string value)
        {
            // The value is trimmed, and empty or white-space input is accepted for every known
            // key. NumberStyles.None rejects signs, so "-1" fails and the lower bound is 0 where
            // none is written; values too large for an int also fail. Example: for KDedupe "600"
            // returns null and "601" returns the message.
            string v = (value ?? "").Trim();
            switch (key)
            {
                case KOn:
                case KPhotos:
                    return v == "0" || v == "1" || v.Length == 0 ? null : "0 or 1";
                case KDedupe:
                    {
                        int s;
                        return v.Length == 0 || (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out s) && s <= 600) ? null : "seconds from 0 to 600";
                    }
                case KPhotoDays:
                    {
                        int d;
                        return v.Length == 0 || (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out d) && d >= 1 && d <= 365) ? null : "days from 1 to 365";
                    }
                case KDayStart:
                    {
                        int m;
                        return v.Length == 0 || (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out m) && m <= 720) ? null : "minutes from 0 to 720";
                    }
                case KFutureMin:
                    {
                        int m;
                        return v.Length == 0 || (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out m) && m <= 1440) ? null : "minutes from 0 to 1440";
                    }
                case KOfflineMin:
                    {
                        int m;
                        return v.Length == 0 || (int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out m) && m >= 5 && m <= 1440) ? null : "minutes from 5 to 1440";
                    }
                default:
                    // An unknown key is refused even when the value is empty.
                    return "unknown key";
            }
        }

        public static readonly string[] AllKeys = new string[] { KOn, KDedupe, KPhotos, KPhotoDays, KDayStart, KFutureMin, KOfflineMin };

        public static readonly string[] Meanings = new string[] { MeanStatus, MeanAlternate, MeanFirstLast, MeanInOnly, MeanOutOnly };
    }
}
