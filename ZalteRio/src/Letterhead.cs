/*
 * Reads and writes the single letterhead record as a JSON object of seven text fields. Parse never
 * throws on bad input: blank, unparsable or non-object JSON gives a letterhead with every field
 * empty. Write emits the same seven keys Parse reads, so a written letterhead parses back.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>The letterhead: one settings record, not a table of letterheads.</summary>
    public sealed class Letterhead
    {
        /// <summary>Reads a letterhead from JSON; a blank one when there is none or it
        /// does not parse.</summary>
        public static Letterhead Parse(string json)
        {
            var h = new Letterhead();
            // Blank, unparsable and non-object input all return this same empty letterhead rather
            // than an error.
            if (string.IsNullOrWhiteSpace(json)) return h;
            Dictionary<string, object> m;
            try { m = JsonText.Parse(json) as Dictionary<string, object>; }
            catch (FormatException) { return h; }
            if (m == null) return h;
            // Each field is passed through HrKeys.Cut with its own limit, from 40 for the phone to
            // 300 for the footer.
            h.Company = HrKeys.Cut(JsonText.Str(m, "company"), 120);
            h.Address = HrKeys.Cut(JsonText.Str(m, "address"), 200);
            h.Phone = HrKeys.Cut(JsonText.Str(m, "phone"), 40);
            h.Email = HrKeys.Cut(JsonText.Str(m, "email"), 120);
            h.Signer = HrKeys.Cut(JsonText.Str(m, "signer"), 80);
            h.SignerTitle = HrKeys.Cut(JsonText.Str(m, "signer_title"), 80);
            h.Footer = HrKeys.Cut(JsonText.Str(m, "footer"), 300);
            return h;
        }

        public string Write()
        {
            // The keys here must match those Parse reads, or a saved field would not come back.
            return JsonText.Write(JsonText.Obj()
                .Set("company", Company).Set("address", Address)
                .Set("phone", Phone).Set("email", Email)
                .Set("signer", Signer).Set("signer_title", SignerTitle)
                .Set("footer", Footer));
        }
        public string Company = "";
        public string Address = "";
        public string Phone = "";
        public string Email = "";
        public string Signer = "";
        public string SignerTitle = "";
        public string Footer = "";
    }
}
