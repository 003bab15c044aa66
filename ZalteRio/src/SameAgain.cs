/*
 * Builds and reads the receipt QR links that put a past order back into the basket. Token joins
 * branch, receipt reference and signature with dots, and Url places it after the menu slug and the
 * "/r/" part. TryParseLink takes a scanned string apart and hands the token to TryParseToken,
 * which checks only the shape of each part, not whether the signature is valid. Match maps the
 * receipt's lines onto the current product list, merging repeats, and Summary words that result
 * for the button.
 */
namespace ZalteRio
{
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    // A QR on a past receipt that drops the same order into the basket again:
    // the invoice SIGNED of yesterday, shown today. No expiry — the receipt
    // IS the authorisation — and no counter: the same receipt may be scanned
    // for every friend at the table.
    public static class SameAgain
    {
        public const string PathPart = "/r/";
        public const int MaxLines = 60;

        public static string Token(string branch, string reference, string sig)
        {
            // Only the reference is trimmed; since the dot separates the parts, a dot inside any
            // part would make TryParseToken see more than three parts and reject the token.
            return branch + "." + (reference ?? "").Trim() + "." + sig;
        }

        public static bool TryParseToken(string token, out string branch, out string reference, out string sig)
        {
            branch = ""; reference = ""; sig = "";
            string t = (token ?? "").Trim();
            // The whole token must be 5 to 120 characters before it is split.
            if (t.Length < 5 || t.Length > 120) return false;
            string[] parts = t.Split('.');
            if (parts.Length != 3) return false;
            if (!Plain(parts[0], 40)) return false;
            // The signature must be 8 to 64 characters from the Plain set.
            if (!Plain(parts[2], 64) || parts[2].Length < 8) return false;
            // The middle part is what gets SHOWN and WRITTEN: a NUMBER, never
            // anything else that happens to fit in a URL.
            string n; long dead;
            // Only whether ReceiptNumbers.TryParse succeeds is used here; its two outputs are not
            // kept.
            if (!ReceiptNumbers.TryParse(parts[1], out n, out dead)) return false;
            branch = parts[0]; reference = parts[1].Trim(); sig = parts[2];
            return true;
        }

        private static bool Plain(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length > max) return false;
            foreach (char c in s)
            {
                // ASCII letters, digits, '-' and '_' only, so a part can never contain the dot
                // separator.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'z')
                    && (c < 'A' || c > 'Z') && c != '-' && c != '_') return false;
            }
            return true;
        }

        public static string Url(string origin, string slug, string token)
        {
            // Trailing slashes are trimmed off the origin so the joint with "/menu/" does not
            // double its slash.
            return (origin ?? "").TrimEnd('/') + "/menu/" + slug + PathPart + token;
        }

        public static bool TryParseLink(string scanned, out string slug, out string token)
        {
            slug = ""; token = "";
            string s = (scanned ?? "").Trim();
            if (s.Length < 12 || s.Length > 400) return false;
            if (!s.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                && !s.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)) return false;
            // The first "/menu/" in any case is taken; adding 6 skips past its six characters.
            int m = s.IndexOf("/menu/", System.StringComparison.OrdinalIgnoreCase);
            if (m < 0) return false;
            string tail = s.Substring(m + 6);
            // The "/r/" part is matched case-sensitively, and p <= 0 also rejects an empty slug.
            int p = tail.IndexOf(PathPart, System.StringComparison.Ordinal);
            if (p <= 0) return false;
            string sl = tail.Substring(0, p);
            string tok = tail.Substring(p + PathPart.Length);
            // A query, fragment or further path segment after the token is cut off.
            int cut = tok.IndexOfAny(new[] { '?', '#', '/' });
            if (cut >= 0) tok = tok.Substring(0, cut);
            string b, ref_, sig;
            // The slug must be a single path segment.
            if (sl.Length == 0 || sl.IndexOf('/') >= 0) return false;
            if (!TryParseToken(tok, out b, out ref_, out sig)) return false;
            slug = sl.ToLowerInvariant(); token = tok;
            return true;
        }

        // lines + products → basket lines by the CURRENT product ids, source
        // lines that can no longer stand IN ORDER. Order and merging pure.
        public static AgainResult Match(IList<SaleLine> lines, IList<Product> products)
        {
            AgainResult r = new AgainResult();
            if (lines == null) return r;
            Dictionary<string, Product> byId = new Dictionary<string, Product>(System.StringComparer.Ordinal);
            if (products != null)
            {
                foreach (Product p in products)
                {
                    // When two products share an id, the first one listed is the one kept.
                    if (p != null && !string.IsNullOrEmpty(p.Id) && !byId.ContainsKey(p.Id)) byId[p.Id] = p;
                }
            }
            Dictionary<string, AgainLine> merged = new Dictionary<string, AgainLine>(System.StringComparer.Ordinal);
            foreach (SaleLine l in lines)
            {
                // Lines of zero or negative quantity are skipped and not reported as missing.
                if (l == null || l.Qty <= 0m) continue;
                Product p;
                // An unknown, absent or inactive product goes to Missing under the line's name, or
                // its id when it has no name; each name is listed once.
                if (string.IsNullOrEmpty(l.ProductId) || !byId.TryGetValue(l.ProductId, out p) || !p.Active)
                {
                    string name = !string.IsNullOrEmpty(l.Name) ? l.Name : (l.ProductId ?? "");
                    if (name.Length > 0 && !r.Missing.Contains(name)) r.Missing.Add(name);
                    continue;
                }
                AgainLine line;
                if (!merged.TryGetValue(p.Id, out line))
                {
                    // The cap counts distinct products; once 60 are in, a further new product is
                    // dropped without being listed in Missing, while products already in keep
                    // merging.
                    if (r.Lines.Count >= MaxLines) continue;
                    line = new AgainLine { Pid = p.Id, Name = p.Name, ByWeight = p.ByWeight };
                    merged[p.Id] = line;
                    r.Lines.Add(line);
                }
                // Weighed goods keep their exact quantity; counted goods are rounded with at least
                // one, so 2.4 becomes 2, 0.3 becomes 1, and 2.5 becomes 2 because Math.Round
                // rounds halves to even.
                line.Qty += p.ByWeight ? l.Qty : System.Math.Max(1m, System.Math.Round(l.Qty));
            }
            return r;
        }

        // The two sentences the button shows — one place, both languages.
        public static string Summary(AgainResult r, string reference, string locale)
        {
            // An empty locale falls back to L.Locale.
            string loc = string.IsNullOrEmpty(locale) ? L.Locale : locale;
            LocaleStrings t = L.For(loc);
            // With no lines this says nothing was added, even when Missing holds names.
            if (r == null || r.Lines.Count == 0)
                return t.T("again_none", reference ?? "");
            string s = t.T("again_added", r.Lines.Count, reference ?? "");
            if (r.Missing.Count > 0)
                s += " " + t.T("again_missing", string.Join(", ", r.Missing.ToArray()));
            return s;
        }
    }

    public sealed class AgainLine { public string Pid = ""; public string Name = ""; public decimal Qty; public bool ByWeight; }

    public sealed class AgainResult
    {
        public List<AgainLine> Lines = new List<AgainLine>();
        public List<string> Missing = new List<string>();   // names that could not be put back
    }
}
