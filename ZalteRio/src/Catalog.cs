using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalteRio
{
    /// <summary>The catalogue pack's facts, read off the pack file itself.
    /// A pack says where it came from; the cashier should not have to guess.</summary>
    public sealed class CatalogInfo
    {
        public string Country = "";
        public string Name = "";
        public string Source = "";
        public string SourceUrl = "";
        public string Licence = "";
        public string LicenceUrl = "";
        public string PicturesLicence = "";
        public string PicturesLicenceUrl = "";
        public string Attribution = "";
        public string AttributionAr = "";
        public string Fetched = "";
        public string Json = "";

        public int Products;
        public int Pictures;
        public int WithNameAr;
        public int WithNameEn;

        /// <summary>True when the pack carries no facts at all. Say nothing
        /// rather than name a source we cannot show.</summary>
        public bool IsNone
        {
            // A pack counts as empty only when both the credit line and the source are empty; a
            // licence alone does not make it show.
            get { return Attribution.Length == 0 && Source.Length == 0; }
        }

        /// <summary>True when the pack carries a credit line.</summary>
        public bool HasAttribution
        {
            get { return Attribution.Length > 0; }
        }

        /// <summary>The credit line in the cashier's language; falling back to
        /// English where the pack has none in theirs.</summary>
        public string Line(string locale)
        {
            // Arabic is picked only when the locale's language is "ar" and the pack has an Arabic
            // credit line; every other language gets the English line, which may itself be "".
            if (L.LanguageOf(locale ?? "") == "ar" && AttributionAr.Length > 0) return AttributionAr;
            return Attribution;
        }

        /// <summary>Where a cashier asking after the licence should be sent.</summary>
        public string Link
        {
            // The source page comes first; the licence page is used only when the pack names no
            // source, and both may be "".
            get { return SourceUrl.Length > 0 ? SourceUrl : LicenceUrl; }
        }

        public static CatalogInfo Parse(string json)
        {
            // Empty, null or whitespace-only text gives the shared None instance, never a fresh
            // object.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0) return None;

            Dictionary<string, object> o;
            try { o = JsonText.ParseObject(json); }
            catch { return None; }   // a badly-built pack should not take the screen down
            if (o == null) return None;

            CatalogInfo i = new CatalogInfo();
            i.Country = JsonText.Str(o, "country").Trim().ToUpperInvariant();
            i.Name = JsonText.Str(o, "name");
            i.Source = JsonText.Str(o, "source");
            i.SourceUrl = JsonText.Str(o, "source_url");
            // The British spelling wins; the American key is read only as the fallback value when
            // the British one is absent.
            i.Licence = JsonText.Str(o, "licence", JsonText.Str(o, "license"));
            i.LicenceUrl = JsonText.Str(o, "licence_url", JsonText.Str(o, "license_url"));
            i.PicturesLicence = JsonText.Str(o, "pictures_licence", JsonText.Str(o, "pictures_license"));
            i.PicturesLicenceUrl = JsonText.Str(o, "pictures_licence_url", JsonText.Str(o, "pictures_license_url"));
            i.Attribution = JsonText.Str(o, "attribution").Trim();
            i.AttributionAr = JsonText.Str(o, "attribution_ar").Trim();
            i.Fetched = JsonText.Str(o, "fetched");

            i.Products = JsonText.Int(o, "products", 0);
            i.Pictures = JsonText.Int(o, "pictures", 0);
            i.WithNameAr = JsonText.Int(o, "with_name_ar", 0);
            i.WithNameEn = JsonText.Int(o, "with_name_en", 0);

            // Facts with neither a credit line nor a source are thrown away whole, so callers can
            // test IsNone and not look at each field.
            if (i.IsNone) return None;
            // The raw text is kept only for packs that carried facts.
            i.Json = json;
            return i;
        }

        /// <summary>The info for a pack: the sidecar beside it, falling back to
        /// the copy sealed inside once the pack has been opened.</summary>
        public static CatalogInfo Load(string packPath, CatalogPack opened)
        {
            try
            {
                // An empty sidecar path means there is no sidecar for this pack; the sealed copy
                // is tried next.
                string p = CatalogFiles.InfoPathFor(packPath);
                if (p.Length > 0 && File.Exists(p))
                {
                    CatalogInfo i = Parse(File.ReadAllText(p, Encoding.UTF8));
                    // A sidecar that parses to nothing does not hide the sealed copy inside the
                    // pack.
                    if (!i.IsNone) return i;
                }
            }
            catch { }

            // The sealed copy is reachable only once the pack has been opened, since it lives in
            // the encrypted body.
            if (opened != null) return Parse(opened.Info);
            return None;
        }

        /// <summary>The offer, written for the people being asked: how many
        /// products, when the pack says so.</summary>
        public static string OfferText(CatalogInfo info)
        {
            int n = info == null ? 0 : info.Products;
            // Zero, negative or missing counts all get the wording with no number.
            if (n <= 0) return L.T("catalog_offer");
            // Invariant "N0" groups with commas, so 12345 products shows as "12,345" in every
            // locale.
            return L.T("catalog_offer_n", n.ToString("N0", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Shared empty instance; Parse and Load hand out this same object, so it should not be
        /// changed.
        /// </summary>
        public static readonly CatalogInfo None = new CatalogInfo();

        /// <summary>The string of a sidecar on disk, or "" when there is none.</summary>
        public static string ReadJson(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : ""; }
            catch { return ""; }
        }
    }

    /// <summary>One product of an opened catalogue pack.</summary>
    public class CatalogItem
    {
        public string Barcode = "";
        public string Name = "";
        public string Category = "";
        public string NameEn = "";
        public string Brand = "";
        public string NameAr = "";
        public int Picture = -1;

        public bool HasImage
        {
            get { return Picture >= 0; }
        }

        public string Key
        {
            // Items without a barcode are keyed by their normalised name; the "b:" and "n:"
            // prefixes keep a barcode from matching a name of the same text.
            get { return Barcode.Length > 0 ? "b:" + Barcode : "n:" + ProductIO.Norm(Name); }
        }

        /// <summary>A second name worth showing: the Arabic one, else the
        /// English one, when it differs from the main name.</summary>
        public string NameAlt
        {
            get
            {
                string ar = NameAr.Trim();
                string en = NameEn.Trim();
                string name = Name.Trim();
                // Arabic is preferred over English whenever it differs from the main name;
                // comparison is ordinal and only after trimming.
                if (ar.Length > 0 && !string.Equals(ar, name, StringComparison.Ordinal)) return ar;
                if (en.Length > 0 && !string.Equals(en, name, StringComparison.Ordinal)) return en;
                return "";
            }
        }

        /// <summary>The name in the cashier's language, falling back to the main name.</summary>
        public string NameIn(string locale)
        {
            string n = L.LanguageOf(locale ?? "") == "ar" ? NameAr.Trim() : NameEn.Trim();
            return n.Length > 0 ? n : Name;
        }

        /// <summary>The name in the other language, or "" when it says nothing new.</summary>
        public string OtherName(string locale)
        {
            string shown = NameIn(locale);
            string other = L.LanguageOf(locale ?? "") == "ar" ? NameEn.Trim() : NameAr.Trim();
            // With no name in the other language, the main name stands in, unless it is already
            // the one shown.
            if (other.Length == 0 && !string.Equals(Name, shown, StringComparison.Ordinal)) other = Name;
            return string.Equals(other, shown, StringComparison.Ordinal) ? "" : other;
        }

        /// <summary>The English name with the brand, unless the name already holds it.</summary>
        public string EnglishLine
        {
            get
            {
                string en = NameEn.Trim();
                string brand = Brand.Trim();
                if (brand.Length == 0) return en;
                if (en.Length == 0) return brand;
                // The brand is left off when the English name already contains it in any case; for
                // example "Nescafe Classic" with brand "NESCAFE" stays as is.
                if (en.IndexOf(brand, StringComparison.OrdinalIgnoreCase) >= 0) return en;
                return en + " — " + brand;
            }
        }
    }

}
