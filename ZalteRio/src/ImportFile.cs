using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // A file the user is asking the program to take on, whichever way it is packaged.
    // A backup is resolved to one of these and a plain .csv simply becomes one, so
    // asking, finding and planning need not know which they were given.
    public sealed class ImportFile
    {
        public ImportFileKind Kind;
        public List<Product> Products;
        public string FileName = "";
        public string Wrapper = "";
        public List<string[]> Table = new List<string[]>();
        public readonly Dictionary<string, byte[]> Pictures = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public string Shop = "", Time = "";

        // The words are kept as keys and looked up when they are said.
        public string MessageKey = "";
        public object[] Args = new object[0];
        public string WhatKey = "";

        public bool CanImport { get { return Kind == ImportFileKind.Table || Kind == ImportFileKind.Backup || Kind == ImportFileKind.ProductsTxt; } }
        /// <summary>
        /// Every kind that asks first can also be imported; a product file is the one importable
        /// kind that does not ask.
        /// </summary>
        public bool AskFirst { get { return Kind == ImportFileKind.Backup || Kind == ImportFileKind.ProductsTxt; } }

        // The products carried: a product file is its rows less the header, a
        // backup is the products the backup says it carries.
        public int Count
        {
            // The first table row is the header, so an empty table gives 0, not -1.
            get { return Products == null ? Math.Max(0, Table.Count - 1) : Products.Count; }
        }

        // What is said about the file, naming what it is when that is known
        public string Message(bool arabic)
        {
            // When a WhatKey is set, its translated text is the only argument and Args is ignored.
            return WhatKey.Length > 0 ? ImportFiles.Text(MessageKey, arabic, new object[] { ImportFiles.Text(WhatKey, arabic, new object[0]) })
                                      : ImportFiles.Text(MessageKey, arabic, Args);

        }

        // What to ask before taking it on - names what is to happen, so the
        // question can stand on its own
        public string Question(bool arabic, bool online)
        {
            // A folder wrapper decides the wording before the kind does.
            string q = ImportFiles.Text(Wrapper == "folder" ? "isn_folder_q"
                : Kind == ImportFileKind.ProductsTxt ? "isn_productstxt_q" : "isn_backup_q", arabic, new object[] { Count });
            if (Pictures.Count > 0) q += "\n" + ImportFiles.Text("isn_with_pictures", arabic, new object[] { Pictures.Count });
            if (Kind == ImportFileKind.Backup) q += "\n" + ImportFiles.Text(online ? "isn_backup_note_web" : "isn_backup_note_desk", arabic, new object[0]);
            return q;
        }

        // What to ask, once what there is to learn is known
        public string Ask(bool arabic, int add, int update)
        {
            return ImportFiles.Text(Wrapper == "folder" ? "isn_folder_q" : Kind == ImportFileKind.ProductsTxt ? "isn_productstxt_q" : "isn_backup_q", arabic, new object[] { Count })
                + "\n" + ImportFiles.Text("isn_backup_counts", arabic, new object[] { add, update, Pictures.Count > 0 ? ImportFiles.Text("isn_and_pictures", arabic, new object[0]) : "" });
        }

        // What the Import panel then works from, as a plan
        public ProductIO.Plan Plan()
        {
            ProductIO.Plan p = ProductIO.Build(Table, null);
            // The prefix records where the rows came from: a backup, a products.txt file or a
            // plain csv.
            p.Source = (Kind == ImportFileKind.Backup ? "backup:" : Kind == ImportFileKind.ProductsTxt ? "products.txt:" : "csv:") + FileName;
            p.File = this;
            return p;
        }

        // A picture is stored under the name it had when it went, which may be none
        // the program has, and a product's row may name a picture the backup does not
        // carry.  Rather than saving a link that points at something which will never
        // show, the name is cleared.
        public void KeepKnownPictures(Predicate<string> have)
        {
            if (Table.Count == 0) return;
            // Only a header cell exactly "image" is used, and case must match.
            int c = Array.IndexOf(Table[0], "image");
            if (c < 0 || (Kind != ImportFileKind.Backup && Kind != ImportFileKind.ProductsTxt)) return;
            for (int r = 1; r < Table.Count; r++)
            {
                string[] row = Table[r];
                // Rows shorter than the header, or with no picture name, are left alone.
                if (c >= row.Length || row[c].Trim().Length == 0) continue;
                string name = row[c].Trim();
                // A name is kept when the file carries that picture, matched without regard to
                // case, or when the callback knows it. Cleared cells change Table in place.
                if (Pictures.ContainsKey(name) || (have != null && have(name))) continue;
                row[c] = "";
            }
        }

        internal ImportFile Say(ImportFileKind kind, string key, params object[] args)
        {
            Kind = kind;
            MessageKey = key;
            // A null params array becomes empty, so Message can always pass Args on.
            Args = args == null ? new object[0] : args;
            return this;
        }

        internal ImportFile SayWhat(ImportFileKind kind, string whatKey)
        {
            Kind = kind;
            // Args is left as it was; Message ignores it once a WhatKey is set.
            MessageKey = "isn_program_file";
            WhatKey = whatKey;
            return this;
        }
    }
}
