using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The right to see the money dashboard — profit and what the
    /// company is owed — kept apart from the everyday Reports right.</summary>
    public static class MoneyRight
    {
        public const string Key = "money_reports";

        /// <summary>One-time migration: every non-admin user who has Reports
        /// but not money_reports is granted money_reports, so nobody loses
        /// what they could see before. Returns how many users changed.</summary>
        public static int Migrate(IList<User> users, ISettings settings)
        {
            // The done flag makes repeated calls no-ops, so the grant happens at most once.
            if (settings == null || users == null || settings.GetBool(DoneSetting, false))
            {
                return 0;
            }
            int changed = 0;
            foreach (User u in users)
            {
                // Admins are skipped, along with users who already hold the right, so reruns and
                // admin rights do not pile up entries.
                if (u.IsAdmin || !Perms.Can(u, "reports") || Perms.Can(u, Key))
                {
                    continue;
                }
                // The grant is appended as "+money_reports" to the existing comma list, leaving
                // other entries untouched.
                u.Perms = string.IsNullOrEmpty(u.Perms) ? "+money_reports"
                    : (u.Perms + ",+" + Key);
                changed++;
            }
            // Done is set even when nobody changed, so an empty or fully covered list still
            // finishes the migration.
            settings.Set(DoneSetting, true);
            if (users.Count > 0)
            {
                // The note is due whenever there were users, even if none of them changed.
                settings.Set(NoteSetting, true);
            }
            return changed;
        }
        /// <summary>Set once the migration has run.</summary>
        public const string DoneSetting = "money_right_migrated";
        /// <summary>Set when the migration ran over a non-empty user list; the
        /// first admin dashboard visit shows the note once.</summary>
        public const string NoteSetting = "money_right_note_due";
    }
}
