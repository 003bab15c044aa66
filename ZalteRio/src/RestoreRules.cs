using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio
{
    public static class RestoreRules
    {
        public const string Masked = "***";

        // Carry live secrets into a restored settings file. Lines whose whole
        // value is the mask are substituted from `current` (or dropped when no
        // live value exists); everything else is taken verbatim.
        public static string SettingsText(IEnumerable<string> backupLines, IDictionary<string, string> current)
        {
            StringBuilder o = new StringBuilder();
            // A null backup yields an empty file rather than a failure.
            if (backupLines == null) return "";
            foreach (string raw in backupLines)
            {
                // A byte-order mark would otherwise stick to the first key and stop it matching a
                // live setting.
                string line = (raw ?? "").TrimStart('\uFEFF');
                int eq = line.IndexOf('=');
                // eq > 0 skips lines with no key; commented lines are copied as they are even when
                // they hold the mask.
                if (eq > 0 && !line.StartsWith("#", StringComparison.Ordinal)
                    && line.Substring(eq + 1).Trim() == Masked)
                {
                    string key = line.Substring(0, eq).Trim();
                    string live;
                    // A live value that is itself the mask is treated as absent, so the mask is
                    // never written back as a real secret.
                    if (current != null && current.TryGetValue(key, out live) && live != Masked)
                        o.Append(key).Append('=').Append(live).Append("\r\n");
                    continue;
                }
                o.Append(line).Append("\r\n");
            }
            return o.ToString();
        }

        // Never move a register backwards on restore.
        public static int Counter(string liveText, string backupText)
        {
            // A negative or unparsable counter counts as 0; the larger of live and backup wins, so
            // live 120 and backup 95 gives 120.
            return Math.Max(Math.Max(0, ReceiptCounter.Parse(liveText)),
                            Math.Max(0, ReceiptCounter.Parse(backupText)));
        }
    }
}
