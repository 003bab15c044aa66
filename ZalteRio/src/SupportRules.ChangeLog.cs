/*
 * Formats one support change in two ways: LogLine joins an invariant-culture timestamp and the
 * eight Tsv.Clean-ed fields into a single tab-separated line, and Toast builds the short Arabic
 * notice shown after the edit. SyncProgress only holds progress counters and a stage name.
 */
using System;
using System.Globalization;

namespace ZalteRio
{
    public static partial class SupportRules
    {
        // سطر سجل التغيّير: وقت + مين + جلسة + نوع + صنف + حقل + قبل + بعد (TSV، مهرّب)
        public static string LogLine(DateTime at, string admin, string session, string what,
            string itemId, string item, string field, string before, string after)
        {
            return string.Join("\t", new[]
            {
                at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Tsv.Clean(admin), Tsv.Clean(session), Tsv.Clean(what),
                Tsv.Clean(itemId), Tsv.Clean(item), Tsv.Clean(field), Tsv.Clean(before), Tsv.Clean(after),
            });
        }

        // نص الطوست بعد تعديل الدعم
        public static string Toast(string fieldAr, string item, string before, string after)
        {
            // A null or empty value is shown as a dash, so a cleared field still reads as a before
            // ← after pair.
            var b = string.IsNullOrEmpty(before) ? "—" : before;
            var a = string.IsNullOrEmpty(after) ? "—" : after;
            return "الدعم غيّر " + fieldAr + ": " + (string.IsNullOrEmpty(item) ? "" : item + " ") + b + " ← " + a;
        }
    }

    public sealed class SyncProgress
    {
        public long Done;
        public long Total;
        public bool First;
        public string Stage = "";
    }
}
