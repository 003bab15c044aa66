using System;
using System.IO;

namespace ZalteRio
{
    // The catalogue-file names every client of this code shares. The Egyptian base keeps the
    // unqualified names (catalog.pack, catalog.key, catalog-info.json); every OTHER country
    // adds a "-<cc>" suffix right after "catalog" (catalog-ae.pack, catalog-ae.key,
    // catalog-ae-info.json), requested with a &country= the updater appends only for a
    // non-base country (UrlParam).
    public static class CatalogFiles
    {
        // The Egyptian base's own country - the one the unsuffixed shipped names stay on.
        public const string PlainCountry = "EG";

        // The shipped catalogues folder beside the program, and the stem of every file name.
        public const string ShippedFolder = "catalog";

        // The country code in capitals: ANY two-letter country, else the Egyptian base.
        public static string Code(string country)
        {
            string c = (country ?? "").Trim().ToUpperInvariant();
            // "ae" gives "AE". "", null or "UAE" give the base, "EG".
            return c.Length == 2 ? c : PlainCountry;
        }

        // "" for the Egyptian base, "-ae" for the UAE: appended once, right before the ".pack"
        // or ".key" suffix every shipped file already carries.
        public static string Suffix(string country)
        {
            string c = Code(country);
            return c == PlainCountry ? "" : "-" + c.ToLowerInvariant();
        }

        public static string PackName(string country) { return "catalog" + Suffix(country) + ".pack"; }
        public static string KeyName(string country) { return "catalog" + Suffix(country) + ".key"; }

        // The sibling -info.json name next to a country's pack.
        public static string InfoName(string country) { return "catalog" + Suffix(country) + "-info.json"; }

        // The -info.json sibling of ANY pack file; "" for no path.
        public static string InfoPathFor(string packPath)
        {
            if (string.IsNullOrEmpty(packPath)) return "";
            string d = Path.GetDirectoryName(packPath) ?? "",
                   n = Path.GetFileName(packPath);
            // 5 is the length of ".pack": "d/catalog-ae.pack" gives "d/catalog-ae-info.json". Any
            // other extension stays in the name: "a.bin" gives "a.bin-info.json".
            if (n.EndsWith(".pack", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 5);
            return Path.Combine(d, n + "-info.json");
        }

        // The updater's own suffix on a country's pack/key requests: "" for Egypt,
        // "&country=xx" for any other country.
        public static string UrlParam(string country)
        {
            string c = Code(country);
            // The country goes lowercase in the URL, matching the file suffix.
            return c == PlainCountry ? "" : "&country=" + c.ToLowerInvariant();
        }

        // Whether a country is among the brand pack's catalogue countries.
        public static bool Available(string country)
        {
            string c = Code(country);
            // An exact match against the uppercased code, so CatalogCountries entries only match
            // when written in capitals.
            foreach (string k in BrandPack.CatalogCountries) if (k == c) return true;
            return false;
        }

        // The same test for this build's running country.
        public static bool AvailableHere { get { return Available(Host.Country.Code); } }

        // The shipped catalogues folder inside a given program folder.
        public static string ShippedDir(string appDir)
        {
            // A null appDir gives the relative folder "catalog".
            return Path.Combine(appDir ?? "", ShippedFolder);
        }

        public static string ShippedPackPath(string appDir, string country)
        {
            return Path.Combine(ShippedDir(appDir), PackName(country));
        }

        public static string ShippedKeyPath(string appDir, string country)
        {
            return Path.Combine(ShippedDir(appDir), KeyName(country));
        }

        public static string ShippedInfoPath(string appDir, string country)
        {
            return Path.Combine(ShippedDir(appDir), InfoName(country));
        }

        // Whether BOTH this country's own pack AND key sit in the shipped folder (the
        // -info.json's own presence is never required).
        public static bool IsShipped(string appDir, string country)
        {
            // Any file-system error counts as not shipped.
            try
            {
                return File.Exists(ShippedPackPath(appDir, country))
                    && File.Exists(ShippedKeyPath(appDir, country));
            }
            catch { return false; }
        }

        // The shipped hex key for a country, parsed by CatalogPack.FromHex, or null when absent
        // or unreadable (never throws).
        public static byte[] ReadShippedKey(string appDir, string country)
        {
            try
            {
                string path = ShippedKeyPath(appDir, country);
                if (!File.Exists(path)) return null;
                // Trimmed so a trailing newline or space does not reach the hex parser.
                return CatalogPack.FromHex(File.ReadAllText(path, System.Text.Encoding.UTF8).Trim());
            }
            catch { return null; }
        }
    }
}
