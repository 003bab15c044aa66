namespace ZalteRio
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    // Contacts that endure (like credit) but mean nothing — bulk-seeded demo
    // data. A separate PERMANENT store, not the auto-pruned large-sale list.
    //
    // Besides the old seeded phones, this also recognises the class of phone
    // that is shaped like a real number but used by nobody, so it must not
    // enter a guarantee either.
    public static class SampleContacts
    {
        public const string Flag = "sample";
        public const string IdPrefix = "smp-";          // the SQL seed marker

        public const string ErrorCode = "sample_contact";

        public static bool IsSampleId(string id)
        {
            return !string.IsNullOrEmpty(id)
                && id.Trim().StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> Forms(string raw)
        {
            string d = PhoneRules.Digits(raw ?? "", false);
            // Fewer than seven digits yields no forms, so short input is never treated as a sample
            // phone.
            if (d.Length < 7) yield break;
            yield return d;
            string bare = d.StartsWith("00", StringComparison.Ordinal) ? d.Substring(2) : d;

            foreach (string code in Codes)
            {
                if (!bare.StartsWith(code, StringComparison.Ordinal)) continue;
                // The number must carry more than six digits after the code; "20" followed by six
                // digits is not taken as a national number.
                if (bare.Length <= code.Length + 6) continue;        // a country code alone is not a phone
                string rest = bare.Substring(code.Length);
                // Each country code produces a national form with a leading 0, so a number written
                // with +20 or 0020 matches a seeded 0-prefixed number.
                yield return rest.StartsWith("0", StringComparison.Ordinal) ? rest : "0" + rest;
            }
            // A bare number without a leading 0 also gets a 0-prefixed form.
            if (bare[0] != '0') yield return "0" + bare;
        }

        // The old seed spellings stay matched ONLY so a database seeded by
        // the very first release can still be cleaned up.
        public static readonly string[] OldPhones = new string[] {
            "01000011201","01000011202","01000011203","01000011204","01000011205",
            "01000011206","01000011207","01000011208","01000011209","01000011210",
            "01000011211","01000011212","01000011213","01000011214","01000011215",
            "01000011216","01000011217","01000011218","01000011219","01000011220",
            "01000011221",
            "01000012101","01000012102","01000012103","01000012104","01000012105",
            "01000012106","01000012107","01000012108","01000012109","01000012110",
            "01000012111","01000012112","01000012113",
            "0227350011","0227350012","0227350013",
            "0501234501","0552345602","0563456703","0524567804","0545678905",
            "0506789006","0557890107","0568901208",
            "0501237701","0552348802","0563459903","0524561104","0545672205",
            "0506783306","0557894407","0568905508",
            "0501110001","0501110011","0427350013","0501112201","0552223302",
            "0563334403","0501113301","0563335503","0501114401","0552224402",
            "0501115501","0552225502","0501116601","0552226602","0563336603"
        };

        private static readonly HashSet<string> Old = new HashSet<string>(OldPhones, StringComparer.Ordinal);

        // Numbers shaped exactly like real phones but used by NOBODY.
        // Matched on the national form, so a number written with or without
        // its country code and with or without its 00 reads identically:
        //   019 + 8 digits
        //   059 + 7 digits
        //   02/03/04 + 0000 + 3 or 4 digits
        private static readonly Regex[] Fake = new Regex[]
        {
            new Regex("^019\\d{8}$", RegexOptions.CultureInvariant),
            new Regex("^059\\d{7}$", RegexOptions.CultureInvariant),
            new Regex("^0[234]0000\\d{3,4}$", RegexOptions.CultureInvariant)
        };

        public static bool IsFakePhone(string national)
        {
            string d = PhoneRules.Digits(national ?? "", false);
            foreach (Regex rx in Fake)
            {
                if (rx.IsMatch(d)) return true;
            }
            return false;
        }

        private static readonly string[] Codes = new string[] { "20", "971" };

        // Domain matched, not address: nobody owns example.com.
        private static readonly string[] ExampleDomains = new string[]
        {
            "example.com", "example.org", "example.net"
        };

        public static bool IsSampleEmail(string email)
        {
            string e = (email ?? "").Trim().ToLowerInvariant();
            int at = e.LastIndexOf('@');
            // An @ at the very start or end means there is no usable local part or domain.
            if (at <= 0 || at == e.Length - 1) return false;
            // A trailing dot is dropped, so "example.com." matches, and subdomains match through
            // the check that follows.
            string domain = e.Substring(at + 1).TrimEnd('.');
            foreach (string d in ExampleDomains)
            {
                if (domain == d || domain.EndsWith("." + d, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // Flag, id, phone or e-mail is enough to recognise demo data, so the
        // cleanup never depends on one particular surface having stamped the record.
        public static bool IsSample(bool flag, string id, string phone, string email)
        {
            return flag || IsSampleId(id) || IsSamplePhone(phone) || IsSampleEmail(email);
        }

        public static bool IsSample(string id, string phone, string email)
        {
            return IsSample(false, id, phone, email);
        }

        public static bool IsSamplePhone(string raw)
        {
            foreach (string f in Forms(raw))
            {
                if (Old.Contains(f)) return true;
            }
            // Every form is worth asking: a code and its bare national number
            // are two strings that would otherwise differ.
            foreach (string f in Forms(raw))
            {
                if (IsFakePhone(f)) return true;
            }
            return false;
        }
    }
}
