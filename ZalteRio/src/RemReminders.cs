/*
 * Plain data carriers for the reminder desk, plus the string keys used across it. RemNote is one
 * journal entry as RemFile reads and writes it, and RemDeskPass gathers what RemFile.Pass decided.
 * RemKeys names settings keys, tones, stages, channels, queue states and error codes, along with
 * default numbers and two helpers that build a template key and choose an ageing bucket.
 */
using System;
using System.Collections.Generic;

// Reminder notes, the result of one reminder pass, and the keys and words
// reminders are configured and stored with.
namespace ZalteRio {

    public sealed class RemNote {
        public long Amount;
        public DateTime Moment {
            get {
                DateTimeOffset z;
                // Gives the stamp's clock time as written, with the offset dropped; an empty or
                // unreadable At gives DateTime.MinValue, which Report treats as undated.
                return Stamps.TryParseIso(At, out z) ? z.DateTime : DateTime.MinValue;
            }
        }
        public string Customer = "";
        public string At = "";
        public string Kind = "";
        public string Text = "";
        public string By = "";
        /// <summary>
        /// On promise_broken notes written by Pass, Day holds the profile's promise day.
        /// </summary>
        public string Day = "";
    }

    public sealed class RemDeskPass {
        /// <summary>
        /// Due counts accounts with something due; NoChannel and Skipped count those among them
        /// that were not queued, and Amount sums Owed over the queued ones.
        /// </summary>
        public int Due;
        public int NoChannel;
        public int Skipped;
        public long Amount;
        /// <summary>
        /// Profile copies that Tidy changed; the caller has to store them, because the book is not
        /// updated.
        /// </summary>
        public readonly List<RemProfile> Changed = new List<RemProfile>();
        public readonly List<RemQueueEntry> Added = new List<RemQueueEntry>();
        public readonly List<RemNote> Notes = new List<RemNote>();
        /// <summary>
        /// Empty when the pass ran; otherwise a reason code such as rem_off.
        /// </summary>
        public string Why = "";
    }

    public static class RemKeys {
        public const string Switch = "feat_remind";
        public const string Plan = "credit";
        public const string Days = "rem_days";
        public const string Limit = "rem_limit";
        public const string LimitMode = "rem_limit_mode";
        public const string Pay = "rem_pay";
        public const string Auto = "rem_auto";
        public const string Max = "rem_max";
        public const string Min = "rem_min";
        public const string Every = "rem_every";
        public const string Before = "rem_before";
        public const string OnDue = "rem_on_due";
        public const string QuietFrom = "rem_quiet_from";
        public const string QuietTo = "rem_quiet_to";

        public const string SendAt = "rem_send_at";
        public const string Channels = "rem_ch";
        public const string Nudge = "rem_nudge";
        public const string Lang = "rem_lang";

        // LimitMode decides what a sale over the effective limit does:
        // warn (sale still goes through), block (refused).
        public const string ModeWarn = "warn";
        public const string ModeBlock = "block";

        public const string Friendly = "friendly";
        public const string Firm = "firm";
        public const string Final = "final";

        public const string StageBefore = "before";
        public const string StageDue = "due";
        public const string StageOverdue = "overdue";
        public const string StagePromise = "promise";
        public const string ChEmail = "email";

        public const string ChWhatsApp = "whatsapp";
        public const string NudgeTelegram = "telegram";
        public const string NudgeEmail = "email";

        /// <summary>
        /// Queue entry states: only Open entries block a new reminder and sort first in ToSend, and
        /// only Sent entries are counted by Report.
        /// </summary>
        public const string Open = "open";
        public const string Sent = "sent";
        public const string Snooze = "snooze";
        public const string Promise = "promise";
        public const string Skip = "skip";

        public const string ErrOff = "rem_off";
        public const string ErrOverLimit = "rem_over_limit";
        public const string ErrNotFound = "rem_not_found";
        public const string ErrInvalid = "rem_invalid";
        public const string ErrNoLink = "rem_no_link";
        public const string ErrQuiet = "rem_quiet";

        public const int DefaultDays = 30;

        public const int DefaultBefore = 3;

        public const int DefaultEvery = 7;

        public const int DefaultMax = 4;

        public const int DefaultSendAt = 10 * 60;

        public const int DefaultSnoozeDays = 3;

        public static readonly string[] Tones = { Friendly, Firm, Final };
        /// <summary>
        /// One label key per ageing bucket, in Bucket's index order; the four entries line up with
        /// the four-slot Ageing arrays.
        /// </summary>
        public static readonly string[] AgeKeys = {
            "rem_age_30", "rem_age_60", "rem_age_90", "rem_age_more" };

        public static string Template(string tone, string locale) {
            // For example, firm and en-GB give rem_tpl_firm_en_GB; a null locale gives a key
            // ending in an underscore.
            return "rem_tpl_" + tone + "_" + (locale ?? "").Replace('-', '_');
        }

        public static int Bucket(int days) {
            // Ages 0 to 30 go to 0, 31 to 60 to 1, 61 to 90 to 2, and anything over 90 to 3; a
            // negative age lands in 0. For example, 45 gives 1, 90 gives 2 and 91 gives 3.
            return days <= 30 ? 0 : days <= 60 ? 1 : days <= 90 ? 2 : 3;
        }
    }

}
