/*
 * Stateless rules for publishing the menu automatically, so the last attempt, the day key and
 * count, the claim flag and the last published hash all have to be passed in. Signature hashes
 * what the published menu would contain, and Changed compares that hash with the last published
 * one. Decide chooses between publishing now, waiting or stopping at the daily cap. ClaimDue
 * separately limits how often a claim is retried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    public static class MenuAutoPlan
    {
        public enum Verdict { Nothing, Wait, CapReached, Publish }

        public const int MinMinutes = 20;
        public const int DailyCap = 20;
        public const int ClaimRetryMinutes = 15;

        /// <summary>
        /// The checks run in order: disabled, unlicensed or unchanged gives Nothing before the cap
        /// is looked at, and the cap is checked before the wait. atExit skips the 20-minute gap but
        /// not the cap. With a last attempt at 10:00, 10:15 gives Wait and 10:20 gives Publish; a
        /// last attempt later than now does not cause a wait.
        /// </summary>
        public static Verdict Decide(bool enabled, bool licensed, bool dirty,
                                     DateTime lastAttempt, DateTime now,
                                     int doneToday, bool atExit)
        {
            if (!enabled || !licensed || !dirty)
                return Verdict.Nothing;
            if (doneToday >= DailyCap)
                return Verdict.CapReached;
            if (!atExit && lastAttempt != DateTime.MinValue
                        && now >= lastAttempt
                        && (now - lastAttempt).TotalMinutes < MinMinutes)
                return Verdict.Wait;
            return Verdict.Publish;
        }

        /// <summary>
        /// A count stored under another day's key resets to 0, and a negative stored count is
        /// clamped to 0.
        /// </summary>
        public static int CountToday(string storedDay, int storedCount, DateTime now)
        {
            if (storedDay != DayKey(now)) return 0;
            return Math.Max(0, storedCount);
        }

        public static string DayKey(DateTime now)
        {
            return now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Follows the same pattern as Decide with a 15-minute gap. It is never due once claimed or
        /// while offline, and a last try later than now does not hold it back.
        /// </summary>
        public static bool ClaimDue(bool enabled, bool licensed, bool claimed,
                                    bool online, DateTime lastTry, DateTime now)
        {
            if (!enabled || !licensed || claimed || !online)
                return false;
            if (lastTry != DateTime.MinValue && now >= lastTry
                && (now - lastTry).TotalMinutes < ClaimRetryMinutes)
                return false;
            return true;
        }

        /// <summary>
        /// A null or empty previous hash always counts as changed; otherwise the comparison is
        /// exact and ordinal.
        /// </summary>
        public static bool Changed(string lastPublishedHash, string nowHash)
        {
            return string.IsNullOrEmpty(lastPublishedHash)
                || !string.Equals(lastPublishedHash, nowHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Fields are joined with \x1 and records end with a newline, so adjacent values cannot run
        /// together into the same text. Categories are walked in the given order and products in
        /// list order. Inactive products, ingredients and variants are skipped, and a category with
        /// no remaining product adds no header. Prices use up to four decimals, so 12.50 and 12.5
        /// hash the same.
        /// </summary>
        public static string Signature(IEnumerable<string> categories,
                                       IEnumerable<Product> products,
                                       bool pictures, bool discounts,
                                       string shop, string phone,
                                       string lang, int tables,
                                       Func<string, string> imageStamp)
        {
            StringBuilder w = new StringBuilder();
            w.Append("shop=").Append(shop ?? "")
                .Append('\x1').Append(phone ?? "")
                .Append('\x1').Append(lang ?? "")
                .Append('\x1').Append(tables.ToString(CultureInfo.InvariantCulture))
                .Append('\n');

            // Copied once because the product sequence is walked again for every category.
            List<Product> list = new List<Product>(products);
            foreach (string cat in categories)
            {
                bool head = false;
                foreach (Product p in list)
                {
                    if (p.Category != cat || !p.Active || p.Ingredient
                        || !string.IsNullOrEmpty(p.Parent))
                        continue;
                    if (!head) { w.Append("cat=").Append(cat).Append('\n'); head = true; }
                    decimal price = p.SalePrice > 0m && discounts ? p.SalePrice : p.Price;
                    w.Append(p.Name).Append('\x1').Append(p.Description)
                     .Append('\x1').Append(price.ToString("0.####", CultureInfo.InvariantCulture))
                     .Append('\x1').Append(p.Modifiers);
                    // Image name and stamp enter the hash only when pictures are published, so a
                    // changed picture then changes the signature.
                    if (pictures && !string.IsNullOrEmpty(p.Image))
                        w.Append('\x1').Append(p.Image).Append('\x1')
                               .Append(imageStamp != null ? imageStamp(p.Image) ?? "" : "");
                    w.Append('\n');
                }
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(w.ToString()));
                // The 32-byte digest becomes 64 lowercase hex characters.
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
