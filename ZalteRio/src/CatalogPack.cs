/*
 * Writes and reads the catalogue pack file: a clear header, a gzip-compressed index encrypted with
 * AES-CBC, one AES-CBC record per picture, and a 32-byte HMAC-SHA256 footer over every byte before
 * it. Write builds the index and picture records in memory. It then streams header, index and
 * pictures through Tee, so the footer MAC is computed in the same pass. Open checks the header,
 * the key-check tag and the footer MAC, then decrypts the index into Items, ByBarcode and the
 * picture table. Picture later re-opens the file by PathOnDisk and reads, checks and decrypts one
 * record, using the _enc and _mac keys Open stored.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ZalteRio
{
    /// <summary>
    /// A catalogue pack: product names, barcodes and pictures in one file,
    /// encrypted and authenticated, that any till can search without going
    /// online. Pictures are encrypted one by one and each carries its own tag,
    /// so one picture can be fetched without reading the others.
    /// </summary>
    public sealed class CatalogPack
    {
        /// <summary>
        /// Eight ASCII bytes at the start of the file; ReadHeader refuses any file whose first
        /// eight bytes differ.
        /// </summary>
        public const string Magic = "PMCPACK1";
        public const int    Format = 1;
        // 2 adds an Arabic name per item and the catalogue's own facts,
        // carried in the encrypted body. A pack that needs neither is a 1.
        public const int    Format2  = 2;
        /// <summary>
        /// The caller's pack key and each derived key are this size; FromHex expects twice this
        /// many hex characters.
        /// </summary>
        public const int    KeyBytes = 32;
        /// <summary>
        /// The truncated tag length, also used as the IV length, since an AES block is 16 bytes as
        /// well.
        /// </summary>
        const int TagBytes   = 16;

        // refuse the impossible instead of allocating it
        const int MaxProducts     = 2000000;
        const int MaxPictures     = 500000;
        /// <summary>
        /// These bounds are checked in ReadHeader before any index bytes are read or any array is
        /// sized from the header counts.
        /// </summary>
        const int MaxIndexBytes   = 256 * 1024 * 1024;

        /// <summary>
        /// One product handed to Write; a null or empty Jpeg gives the product picture number -1.
        /// </summary>
        public class Entry
        {
            public byte[] Jpeg;
            public string Barcode = "";
            public string Name = "";
            public string NameEn = "";
            public string Brand = "";
            public string Category = "";
            // The name in Arabic, when the catalogue has one.
            public string NameAr = "";
        }

        /// <summary>Thrown when a pack cannot be used; <see cref="Reason"/> says
        /// why in one word.</summary>
        public class Refused : Exception
        {
            public readonly string Reason;
            /// <summary>
            /// Reason is a short code such as "format", "damaged", "key" or "missing", the values
            /// thrown in this file, for callers to branch on; the message is the readable text.
            /// </summary>
            public Refused(string reason, string message) : base(message)
            {
                Reason = reason;
            }
        }

        /// <summary>
        /// Where one picture record sits, measured from the start of the picture area rather than
        /// from the file start, plus its 16-byte tag.
        /// </summary>
        struct PicRef
        {
            public long Offset;
            public int Length;
            public byte[] Tag;
        }

        /// <summary>
        /// Stays 0 until Open sets it to the header's format, 1 or 2.
        /// </summary>
        public int FormatRead = 0;
        /// <summary>
        /// The facts string stored at the end of a format 2 index; stays "" for format 1.
        /// </summary>
        public string Info = "";

        public string Version = "";   // chosen by whoever built it
        public string Built = "";     // UTC, as written by the builder

        public int PictureSide;
        /// <summary>
        /// Rows with an empty Name are skipped, so an item's position here need not equal its row
        /// number in the file.
        /// </summary>
        public System.Collections.Generic.List<CatalogItem> Items;  // index order
        /// <summary>
        /// Holds the first item seen with each non-empty barcode; later items sharing that barcode
        /// are only in Items.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, CatalogItem> ByBarcode;

        // where the file sits and where the pictures begin — kept so a search
        // can fetch ONE picture without reading the others
        public string PathOnDisk;
        public long   FileBytes;
        /// <summary>
        /// Absolute file offset of the first picture record, right after the encrypted index;
        /// Picture adds each PicRef.Offset to it.
        /// </summary>
        long   _picturesAt;
        PicRef[] _pics;
        /// <summary>
        /// Keys derived by Open and kept so Picture can check and decrypt later without the pack
        /// key.
        /// </summary>
        byte[] _enc, _mac;

        public int PictureCount { get { return _pics == null ? 0 : _pics.Length; } }

        // --- keys ---

        public static byte[] NewKey()
        {
            byte[] k = new byte[CatalogPack.KeyBytes];
            Host.Random.GetBytes(k);
            return k;
        }

        /// <summary>
        /// Lowercase, two characters per byte, so a 32-byte key gives the 64 characters FromHex
        /// reads back.
        /// </summary>
        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>null unless <paramref name="hex"/> is exactly 64 hex chars.</summary>
        public static byte[] FromHex(string hex)
        {
            if (hex == null) return null;
            hex = hex.Trim();
            // Length is checked after trimming, so surrounding whitespace is allowed, but a
            // missing, extra or inner character returns null.
            if (hex.Length != KeyBytes * 2) return null;
            byte[] b = new byte[KeyBytes];
            for (int i = 0; i < KeyBytes; i++)
            {
                // Example: "3f" gives hi 3 and lo 15, so the byte is 3*16+15 = 63.
                int hi = HexVal(hex[i * 2]), lo = HexVal(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                b[i] = (byte)(hi * 16 + lo);
            }
            return b;
        }

        /// <summary>
        /// Accepts either case; any other character gives -1, which makes FromHex reject the whole
        /// string.
        /// </summary>
        static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        // --- derivation ---

        static byte[] Hmac(byte[] key, byte[] data)
        {
            using (HMACSHA256 h = new HMACSHA256(key)) return h.ComputeHash(data);
        }

        /// <summary>
        /// Gives a separate 32-byte key per label, so the AES key and the HMAC key differ though
        /// the caller supplies one key.
        /// </summary>
        static byte[] Derive(byte[] key, string label)
        {
            return Hmac(key, Encoding.ASCII.GetBytes(label));
        }

        /// <summary>
        /// Depends only on the MAC key. Write stores it in the header and Open compares it first,
        /// so a wrong key is told apart from a damaged file without hashing the whole pack.
        /// </summary>
        static byte[] KeyCheck(byte[] mac)
        {
            byte[] c = Hmac(mac, Encoding.ASCII.GetBytes("SolsaTec pack check"));
            byte[] t = new byte[TagBytes];
            Array.Copy(c, t, TagBytes);
            return t;
        }

        /// <summary>
        /// The tag covers the picture's table number before the record bytes, so a record moved to
        /// another slot fails its check even when its bytes are intact.
        /// </summary>
        static byte[] PicTag(byte[] mac, int index, byte[] blob, int offset, int count)
        {
            using (HMACSHA256 h = new HMACSHA256(mac))
            {
                byte[] idx = BitConverter.GetBytes(index);
                // The number is always hashed as little-endian bytes, so the tag comes out the
                // same on any machine.
                if (!BitConverter.IsLittleEndian) Array.Reverse(idx);
                h.TransformBlock(idx, 0, idx.Length, null, 0);
                h.TransformFinalBlock(blob, offset, count);
                byte[] t = new byte[TagBytes];
                Array.Copy(h.Hash, t, TagBytes);
                return t;
            }
        }

        /// <summary>
        /// Compares n bytes from the given offsets; OR-ing every XOR means all n bytes are examined
        /// rather than stopping at the first difference. Null or too-short arrays give false.
        /// </summary>
        static bool Same(byte[] a, int ao, byte[] b, int bo, int n)
        {
            if (a == null || b == null || a.Length < ao + n || b.Length < bo + n) return false;
            int diff = 0;
            for (int i = 0; i < n; i++) diff |= a[ao + i] ^ b[bo + i];
            return diff == 0;
        }

        /// <summary>
        /// AES-256 in CBC mode with PKCS7 padding; if AesCryptoServiceProvider cannot be created,
        /// RijndaelManaged with a 128-bit block, which is the same cipher, is used.
        /// </summary>
        static System.Security.Cryptography.SymmetricAlgorithm NewAes(byte[] key, byte[] iv)
        {
            System.Security.Cryptography.SymmetricAlgorithm a;
            try { a = new AesCryptoServiceProvider(); }
            catch { a = new RijndaelManaged { BlockSize = 128 }; }
            a.KeySize = KeyBytes * 8;
            a.Mode = System.Security.Cryptography.CipherMode.CBC;
            a.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            a.Key = key;
            a.IV = iv;
            return a;
        }

        /// <summary>
        /// With PKCS7 the ciphertext is the plain length rounded up to a multiple of 16, adding a
        /// whole block when it is already one: 1000 bytes give 1008, 1008 give 1024.
        /// </summary>
        static byte[] Encrypt(byte[] key, byte[] iv, byte[] plain)
        {
            using (var a = NewAes(key, iv))
            using (var t = a.CreateEncryptor()) return t.TransformFinalBlock(plain, 0, plain.Length);
        }

        /// <summary>
        /// Throws when the padding does not check out; Open turns that into a "damaged" refusal,
        /// while Picture checks the tag before it gets here.
        /// </summary>
        static byte[] Decrypt(byte[] key, byte[] iv, byte[] data, int offset, int count)
        {
            using (var a = NewAes(key, iv))
            using (var t = a.CreateDecryptor()) return t.TransformFinalBlock(data, offset, count);
        }

        /// <summary>
        /// A new IV for the index and for every picture, so two equal pictures still encrypt to
        /// different records.
        /// </summary>
        static byte[] RandomIv()
        {
            byte[] iv = new byte[16];
            Host.Random.GetBytes(iv);
            return iv;
        }

        /// <summary>
        /// Build the catalogue pack: a clear header, the encrypted index, each
        /// picture encrypted with its own tag, then a MAC over everything before it.
        /// </summary>
        public static void Write(System.IO.Stream output,
                                 System.Collections.Generic.List<Entry> entries,
                                 string version, DateTime builtUtc, byte[] key, int pictureSide)
        {
            // An empty info still gives format 2 when any entry carries an Arabic name.
            Write(output, entries, version, builtUtc, key, pictureSide, "");
        }

        // Format 1, unless the pack carries facts or any Arabic name; then 2.
        public static void Write(System.IO.Stream output,
                                 System.Collections.Generic.List<Entry> entries,
                                 string version, DateTime builtUtc, byte[] key, int pictureSide, string info)
        {
            // Checked before anything is written, so a bad key leaves the output stream untouched.
            if (key == null || key.Length != KeyBytes)
                throw new ArgumentException("the pack key must be 32 bytes");
            info = info ?? "";
            // Example: empty info and every NameAr empty stays format 1; any info text or a single
            // non-empty NameAr makes it 2.
            int format = info.Length > 0 ? Format2 : Format;
            if (format == Format)
                foreach (Entry e in entries)
                    if (!string.IsNullOrEmpty(e.NameAr)) { format = Format2; break; }

            // Open derives with the same two labels; both sides must agree or the key check fails.
            byte[] enc = Derive(key, "SolsaTec pack enc");
            byte[] mac = Derive(key, "SolsaTec pack mac");

            // every picture is its own encrypted blob: iv(16) || ciphertext(blob)
            System.Collections.Generic.List<byte[]> blobs = new System.Collections.Generic.List<byte[]>();
            System.Collections.Generic.List<PicRef> picRefs = new System.Collections.Generic.List<PicRef>();
            // Maps each entry to its picture number; entries without a JPEG keep -1, and the
            // numbers count only entries that have one.
            int[] picIndex = new int[entries.Count];

            long off = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                picIndex[i] = -1;
                byte[] jpeg = entries[i].Jpeg;
                if (jpeg == null || jpeg.Length == 0) continue;

                byte[] iv = RandomIv();
                // Record layout is IV then ciphertext. Example: a 1000-byte JPEG gives 1008 bytes
                // of ciphertext and a 1024-byte record; the first record sits at offset 0, the
                // next at 1024.
                byte[] ct = Encrypt(enc, iv, jpeg);
                byte[] record = new byte[TagBytes + ct.Length];
                Array.Copy(iv, record, TagBytes);
                Array.Copy(ct, 0, record, TagBytes, ct.Length);

                PicRef r = new PicRef();
                r.Offset = off;
                r.Length = record.Length;
                // picRefs.Count before the Add is the number this picture gets in the table, the
                // same number Picture passes when it checks the tag.
                r.Tag = PicTag(mac, picRefs.Count, record, 0, record.Length);
                picIndex[i] = picRefs.Count;
                picRefs.Add(r);
                blobs.Add(record);
                off += record.Length;
            }

            // the index: every item, then the picture table
            byte[] zipped;
            // The index is compressed and encrypted in memory first, because its encrypted length
            // goes into the header ahead of it.
            using (MemoryStream raw = new MemoryStream())
            {
                // leaveOpen keeps raw usable after the gzip stream is disposed and flushes its
                // last block, so ToArray sees the whole compressed index.
                using (GZipStream gz = new GZipStream(raw, CompressionMode.Compress, true))
                using (BinaryWriter w = new BinaryWriter(gz, Encoding.UTF8))
                {
                    // Counts every entry, name-less rows included; ReadIndex checks this against
                    // the header's product count.
                    w.Write(entries.Count);
                    for (int i = 0; i < entries.Count; i++)
                    {
                        Entry e = entries[i];
                        w.Write(e.Barcode ?? "");
                        w.Write(e.Name ?? "");
                        w.Write(e.NameEn ?? "");
                        w.Write(e.Brand ?? "");
                        w.Write(e.Category ?? "");
                        // format 2 only: a format 1 index has no Arabic slot
                        if (format >= Format2) w.Write(e.NameAr ?? "");
                        // Field order must match ReadIndex: barcode, name, English name, brand,
                        // category, Arabic name in format 2, picture number.
                        w.Write(picIndex[i]);
                    }
                    // Each table row is an 8-byte offset, a 4-byte length and the 16-byte tag; the
                    // facts string follows only in format 2.
                    w.Write(picRefs.Count);
                    foreach (PicRef r in picRefs) { w.Write(r.Offset); w.Write(r.Length); w.Write(r.Tag); }
                    if (format >= Format2) w.Write(info);
                }
                zipped = raw.ToArray();
            }

            byte[] ivIndex = RandomIv();
            byte[] index = Encrypt(enc, ivIndex, zipped);

            // single pass: body goes to the MAC and the stream at once, the
            // finished MAC is the footer. The header's Check is only the
            // wrong-key test; it is NOT the pack's integrity.
            using (HMACSHA256 bodyMac = new HMACSHA256(mac))
            using (CryptoStream tee = new CryptoStream(System.IO.Stream.Null, bodyMac, CryptoStreamMode.Write))
            {
                // Every byte written through bw reaches both the output and the HMAC, so the
                // footer covers the header, index and pictures exactly as written.
                BinaryWriter bw = new BinaryWriter(new Tee(output, tee), Encoding.UTF8);
                bw.Write(Encoding.ASCII.GetBytes(Magic));
                bw.Write(format);
                bw.Write(version ?? "");
                bw.Write(builtUtc.ToString("yyyy-MM-dd HH:mm:ss", Fmt.Inv));
                bw.Write(entries.Count);
                bw.Write(picRefs.Count);
                bw.Write(pictureSide);
                // The 16-byte key check is followed by the index IV and index length, read back in
                // this order by ReadHeader.
                bw.Write(KeyCheck(mac));
                bw.Write(ivIndex);
                bw.Write(index.Length);
                bw.Write(index);
                // Records go out in table order, so each PicRef.Offset is its distance from the
                // first record.
                foreach (byte[] b in blobs) bw.Write(b);
                bw.Flush();
                // Finishes the HMAC so its hash can be read; the hash then goes straight to
                // output, outside the tee, so the footer is not hashed into itself.
                tee.FlushFinalBlock();
                output.Write(bodyMac.Hash, 0, bodyMac.Hash.Length);
            }
            output.Flush();
        }

        /// <summary>
        /// A write-only stream that copies every write to two streams; Flush flushes only the
        /// first.
        /// </summary>
        sealed class Tee : System.IO.Stream
        {
            readonly System.IO.Stream _a, _b;
            public Tee(System.IO.Stream a, System.IO.Stream b) { _a = a; _b = b; }
            public override void Write(byte[] buffer, int offset, int count)
            {
                _a.Write(buffer, offset, count);
                _b.Write(buffer, offset, count);
            }
            public override void Flush() { _a.Flush(); }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, System.IO.SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Header fields as read from disk, plus IndexAt, the absolute offset where the encrypted
        /// index starts.
        /// </summary>
        sealed class Header
        {
            public int Format;
            public string Version, Built;
            public int Products, Pictures, Side;
            public byte[] Check, IndexIv;
            public int IndexLength;
            public long IndexAt;
        }

        // header only, no key needed
        static Header ReadHeader(BinaryReader r, long fileBytes)
        {
            byte[] magic = r.ReadBytes(8);
            if (magic.Length != 8 || Encoding.ASCII.GetString(magic) != Magic)
                throw new Refused("format", "not a catalogue pack");
            int format = r.ReadInt32();
            if (format != Format && format != Format2)
                throw new Refused("format", "pack format " + format.ToString(Fmt.Inv) + " is not supported");

            Header h = new Header();
            h.Format = format;
            h.Version = r.ReadString();
            h.Built = r.ReadString();
            h.Products = r.ReadInt32();
            h.Pictures = r.ReadInt32();
            h.Side = r.ReadInt32();
            h.Check = r.ReadBytes(TagBytes);
            h.IndexIv = r.ReadBytes(TagBytes);
            h.IndexLength = r.ReadInt32();
            // The stream now sits on the first byte of the encrypted index.
            long indexAt = r.BaseStream.Position;

            // The 32 is the footer: the index must end at least 32 bytes before the file does.
            // Example: index at 200 with length 5000 needs a file of at least 5232 bytes. Short
            // reads of Check or IndexIv also land here.
            if (h.Version.Length == 0 || h.Version.Length > 64
                || h.Products < 0 || h.Products > MaxProducts
                || h.Pictures < 0 || h.Pictures > MaxPictures
                || h.IndexLength <= 0 || h.IndexLength > MaxIndexBytes
                || indexAt + h.IndexLength + 32 > fileBytes
                || h.Check.Length != TagBytes || h.IndexIv.Length != TagBytes)
                throw new Refused("damaged", "the pack header is broken");

            h.IndexAt = indexAt;
            return h;
        }

        /// <summary>
        /// Reads only the header, with no key, and returns "" for a missing file or anything
        /// ReadHeader refuses or cannot read.
        /// </summary>
        public static string PeekVersion(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                // The share flags let other processes keep writing, renaming or deleting the file
                // while it is read.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                using (BinaryReader r = new BinaryReader(fs, Encoding.UTF8))
                    return ReadHeader(r, fs.Length).Version;
            }
            catch { return ""; }
        }

        /// <summary>The version it carries, off a pack already in memory.
        /// Same bar as <see cref="PeekVersion(string)"/>: "" for anything that
        /// is not a readable pack header.</summary>
        public static string PeekVersion(byte[] bytes)
        {
            // bytes.Length plays the part of the file length, so the same footer room check
            // applies.
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes, false))
                using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
                    return ReadHeader(r, bytes.Length).Version;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Open a catalogue pack: check the key, verify the MAC over the whole
        /// file, then decrypt and read the index. Pictures stay encrypted on
        /// disk and are verified and decrypted one at a time, as they are asked for.
        /// </summary>
        public static CatalogPack Open(string path, byte[] key)
        {
            if (key == null || key.Length != KeyBytes)
                throw new Refused("key", "no key for the catalogue pack");
            if (!File.Exists(path))
                throw new Refused("missing", "no catalogue pack");

            byte[] enc = Derive(key, "SolsaTec pack enc");
            byte[] mac = Derive(key, "SolsaTec pack mac");

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 65536))
            {
                long length = fs.Length;
                // Anything under 64 bytes is refused before the header is parsed.
                if (length < 64) throw new Refused("damaged", "the catalogue pack is too short");

                Header h;
                BinaryReader r = new BinaryReader(fs, Encoding.UTF8);
                try
                {
                    // A header cut short ends in EndOfStreamException, which is rewrapped so
                    // callers see one "damaged" refusal.
                    h = ReadHeader(r, length);
                }
                catch (EndOfStreamException)
                {
                    throw new Refused("damaged", "the pack header is broken");
                }

                // a wrong key fails this test alone, before any whole-file read
                if (!Same(h.Check, 0, KeyCheck(mac), 0, TagBytes))
                    throw new Refused("key", "this is not the key of this catalogue pack");

                // one pass: body into the MAC, then the stored MAC out of the file
                fs.Position = 0;
                // Everything before the last 32 bytes is hashed in 1 MB reads, so memory use does
                // not grow with the file.
                byte[] bodyMac;
                using (HMACSHA256 bm = new HMACSHA256(mac))
                {
                    byte[] buf = new byte[1048576];
                    long left = length - 32;
                    while (left > 0)
                    {
                        int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        // A read that returns nothing before length - 32 bytes are hashed ends the
                        // check as truncated.
                        if (n <= 0) throw new Refused("damaged", "the catalogue pack is truncated");
                        bm.TransformBlock(buf, 0, n, null, 0);
                        left -= n;
                    }
                    // An empty final block closes the hash so Hash can be read.
                    bm.TransformFinalBlock(buf, 0, 0);
                    bodyMac = bm.Hash;
                }
                byte[] stored = new byte[32];
                int got = 0;
                while (got < 32)
                {
                    int n = fs.Read(stored, got, 32 - got);
                    if (n <= 0) break;
                    got += n;
                }

                // The index is decrypted only after the whole-file MAC matches, so no byte of a
                // changed file is decrypted or parsed.
                if (got != 32 || !Same(bodyMac, 0, stored, 0, 32))
                    throw new Refused("damaged", "the catalogue pack is damaged or has been changed");

                // The MAC pass left the stream at the end, so it seeks back to the index offset
                // from the header.
                fs.Position = h.IndexAt;
                byte[] indexEnc = new byte[h.IndexLength];
                got = 0;
                while (got < indexEnc.Length)
                {
                    int n = fs.Read(indexEnc, got, indexEnc.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                if (got != indexEnc.Length) throw new Refused("damaged", "the catalogue pack is truncated");

                CatalogPack p = new CatalogPack();
                try
                {
                    // The last argument is the size of the picture area: file length, less the
                    // footer, less the end of the index. Example: a 10,000-byte file with the
                    // index at 100 and 900 long leaves 8,968 bytes.
                    p.ReadIndex(Decrypt(enc, h.IndexIv, indexEnc, 0, indexEnc.Length),
                        h.Format, h.Products, h.Pictures,
                        length - 32 - (h.IndexAt + h.IndexLength));
                }
                catch (Refused) { throw; }
                catch (Exception e)
                {
                    // Gzip, padding and read errors in the index become "damaged" refusals with
                    // the inner message appended; a Refused from ReadIndex passes through
                    // unchanged.
                    throw new Refused("damaged", "the catalogue index cannot be read: " + e.Message);
                }

                p.Version     = h.Version;
                p.Built       = h.Built;
                p.PictureSide = h.Side;
                p.FormatRead  = h.Format;
                p.PathOnDisk  = path;
                p.FileBytes   = length;
                // These are set only once ReadIndex has succeeded, so a failed open hands back no
                // partly filled pack.
                p._picturesAt = h.IndexAt + h.IndexLength;
                p._enc        = enc;
                p._mac        = mac;
                return p;
            }
        }

        /// <summary>
        /// Fills Items, ByBarcode, _pics and, in format 2, Info; both counts must equal the
        /// header's, and every picture entry must fit inside pictureArea.
        /// </summary>
        void ReadIndex(byte[] zipped, int format, int products, int pictures, long pictureArea)
        {
            using (MemoryStream ms = new MemoryStream(zipped, false))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (BinaryReader br = new BinaryReader(new BufferedStream(gz, 65536), Encoding.UTF8))
            {
                int n = br.ReadInt32();
                if (n != products) throw new Refused("damaged", "the catalogue index does not match its header");
                Items = new System.Collections.Generic.List<CatalogItem>(n);
                ByBarcode = new System.Collections.Generic.Dictionary<string, CatalogItem>(n, StringComparer.Ordinal);

                for (int i = 0; i < n; i++)
                {
                    CatalogItem it = new CatalogItem();
                    it.Barcode = Intern(br.ReadString());
                    it.Name = br.ReadString();
                    it.NameEn = br.ReadString();
                    it.Brand = Intern(br.ReadString());
                    it.Category = Intern(br.ReadString());
                    // Format 1 rows have no Arabic field, so NameAr stays "" for them.
                    if (format >= Format2) it.NameAr = br.ReadString();
                    it.Picture = br.ReadInt32();
                    // Allowed range is -1, meaning no picture, up to pictures - 1; this is checked
                    // even for rows later skipped.
                    if (it.Picture < -1 || it.Picture >= pictures)
                        throw new Refused("damaged", "a picture reference is out of range");

                    // a name-less row has nothing to show
                    if (it.Name.Length == 0) continue;

                    // Skipped rows were still read in full, so the reader stays aligned on the
                    // next row.
                    Items.Add(it);
                    if (it.Barcode.Length > 0 && !ByBarcode.ContainsKey(it.Barcode))
                        ByBarcode[it.Barcode] = it;
                }

                int pn = br.ReadInt32();
                if (pn != pictures) throw new Refused("damaged", "the picture table does not match its header");
                _pics = new PicRef[pn];
                for (int i = 0; i < pn; i++)
                {
                    PicRef ph;
                    ph.Offset = br.ReadInt64();
                    ph.Length = br.ReadInt32();
                    ph.Tag    = br.ReadBytes(TagBytes);
                    // A record needs at least 32 bytes, the 16-byte IV plus one cipher block;
                    // offsets are relative to the picture area, so offset plus length must stay
                    // within it.
                    if (ph.Offset < 0 || ph.Length < 32 || ph.Offset + ph.Length > pictureArea
                        || ph.Tag.Length != TagBytes)
                        throw new Refused("damaged", "a picture entry is out of range");
                    _pics[i] = ph;
                }

                // Format 1 has nothing after the picture table, so Info stays "".
                if (format >= Format2) Info = br.ReadString();
            }
            // Intern cannot be used after this, so the table serves only the one ReadIndex call
            // Open makes.
            _intern = null;   // only needed while the index is read
        }

        /// <summary>
        /// Maps each short string to the first instance seen, so repeated barcodes, brands and
        /// categories share one string object.
        /// </summary>
        System.Collections.Generic.Dictionary<string, string>
            _intern = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);

        // One copy of each short repeated value; long ones pass through.
        string Intern(string s)
        {
            if (s.Length == 0) return "";
            // Strings over 40 characters are returned as they are and never stored.
            if (s.Length > 40) return s;
            string have;
            if (_intern.TryGetValue(s, out have)) return have;
            _intern[s] = s;
            return s;
        }

        // fetch and verify ONE picture: one seek, one small read, one HMAC,
        // one decrypt.
        public byte[] Picture(int index)
        {
            // An out-of-range number, or a pack with no picture table, gives null instead of
            // throwing.
            if (_pics == null || index < 0 || index >= _pics.Length) return null;
            PicRef r = _pics[index];
            byte[] record = new byte[r.Length];
            using (FileStream fs = new FileStream(PathOnDisk, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 4096))
            {
                // The file is opened afresh for each call, so the pack keeps no handle open
                // between pictures.
                fs.Position = _picturesAt + r.Offset;
                int got = 0;
                while (got < record.Length)
                {
                    int n = fs.Read(record, got, record.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                if (got != record.Length) throw new Refused("damaged", "a catalogue picture is truncated");
            }
            // The tag is checked before decryption, so a changed or moved record is refused
            // without being decrypted.
            if (!Same(PicTag(_mac, index, record, 0, record.Length), 0, r.Tag, 0, TagBytes))
                throw new Refused("damaged", "a catalogue picture is damaged or has been changed");

            // The first 16 bytes are the IV written by Write; the rest is ciphertext, which
            // decrypts to the JPEG bytes.
            byte[] iv = new byte[TagBytes];
            Array.Copy(record, iv, TagBytes);
            return Decrypt(_enc, iv, record, TagBytes, record.Length - TagBytes);
        }

        /// <summary>
        /// A null item or an item without a picture gives null.
        /// </summary>
        public byte[] Picture(CatalogItem it)
        {
            return it == null || it.Picture < 0 ? null : Picture(it.Picture);
        }
    }
}
