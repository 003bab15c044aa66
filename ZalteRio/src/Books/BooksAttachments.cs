/*
 * Normalises attachment file names, identifies the content type from the leading bytes of the
 * file, and builds the storage key and the required right for the record an attachment belongs to.
 */
using System;
using System.Linq;

namespace ZalteRio.Books
{
    public sealed class BooksAttachment
    {
        public long Version = 1, Bytes;
        public string Id = "", Kind = "", Document = "", Day = "", Name = "", ContentType = "", Hash = "",
            By = "", Created = "", Reason = "";
        public bool Deleted;
    }

    public static class BooksAttachmentRules
    {
        public static string Name(string name)
        {
            // Backslashes become slashes, so only the text after the last separator is kept:
            // 'a\b/c.pdf' gives 'c.pdf'. A null name becomes empty and is rejected.
            name = (name ?? "").Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1).Trim();
            if (name.Length == 0 || name.Length > 120 || name.Any(char.IsControl) || name == "." || name == "..")
                throw new BooksException("bks_file_invalid");
            return name;
        }

        /// <summary>Signature is authoritative. Unknown or spoofed types are rejected, not guessed.</summary>
        public static string ContentType(byte[] b)
        {
            // Twelve bytes are required because the WEBP check reads indexes 8 to 11. Only four
            // signatures are accepted, and anything else throws.
            if (b == null || b.Length < 12) throw new BooksException("bks_file_invalid");
            if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 && b[4] == 0x0D &&
                b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "image/png";
            if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
                b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return "image/webp";
            if (b[0] == 0x25 && b[1] == 0x50 && b[2] == 0x44 && b[3] == 0x46 && b[4] == 0x2D) return "application/pdf";
            throw new BooksException("bks_file_invalid");
        }

        public static string Target(string kind, string document, string day)
        {
            if (!BooksKeys.Identifier(document) || !new[] { "journal", "expense", "bill", "document" }.Contains(kind))
                throw new BooksException("bks_not_found");
            // Journal and expense targets need a day that parses; the other kinds must have none,
            // so a bill key reads 'bill##' followed by the document.
            if (kind == "journal" || kind == "expense") BooksKeys.ParseDay(day);
            else if (!string.IsNullOrEmpty(day)) throw new BooksException("bks_invalid_entry");
            return kind + "#" + day + "#" + document;
        }

        /// <summary>
        /// Expense and bill both map to books_purchases.
        /// </summary>
        public static string Right(string kind) => kind == "journal" ? "books_post" : kind == "document" ? "books_sales" : "books_purchases";
    }
}
