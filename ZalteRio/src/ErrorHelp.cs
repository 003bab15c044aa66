using System;

namespace ZalteRio
{
    /// <summary>Where an operator turns an error message into a help page.</summary>
    public static class ErrorHelp
    {
        public static string CodeOf(Exception ex)
        {
            { CloudException c = ex as CloudException; if (c != null) return c.Code ?? ""; }
            { BackupFileException c = ex as BackupFileException; if (c != null) return c.Key ?? ""; }
            { ZalteRio.Books.BooksException c = ex as ZalteRio.Books.BooksException; if (c != null) return c.Code ?? ""; }
            { ImpFileException c = ex as ImpFileException; if (c != null) return c.Code ?? ""; }
            return "";
        }

        /// <summary>The page for an exception (null when it carries no code).
        /// A cloud failure carries its own page; every other code is looked up
        /// through the brand pack.</summary>
        public static string UrlOf(Exception ex)
        {
            string code = CodeOf(ex);
            if (code.Length == 0) return null;
            CloudException c = ex as CloudException;
            // A cloud failure's own HelpUrl is returned as it is, which may be null.
            return c == null ? BrandPack.HelpErrorUrl(code) : c.HelpUrl;
        }

        /// <summary>The page for a failure code (empty/missing → null).</summary>
        public static string UrlOfKey(string key)
        {
            return string.IsNullOrEmpty(key) ? null : BrandPack.HelpErrorUrl(key);
        }
    }
}
