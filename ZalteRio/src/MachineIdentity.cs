/*
 * Works out a stable identity for the machine the program runs on and checks typed master keys,
 * alongside shop price, fee, VAT and stock arithmetic. MachineIdentity.Read gathers hardware
 * readings through IMachineSources. Resolve picks a fingerprint from them in a fixed order: a
 * saved binding that still matches, a full version 1 reading, a version 1 reading that opens the
 * existing state, the first clean version 2 source, then a random install id. BindingFor turns the
 * result into an IdentityBinding, which ToText and Parse carry as text. Smbios pulls the System
 * UUID out of a raw firmware table, MktMath holds stateless shop helpers, and MasterKey compares a
 * typed key with a stored PBKDF2-SHA256 hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio
{
    /// <summary>
    /// A saved pairing of this machine with one identity: BindingFor fills it, ToText and Parse
    /// carry it as text, and MachineIdentity.Matches decides whether it still describes the
    /// machine.
    /// </summary>
    public sealed class IdentityBinding
    {
        /// <summary>
        /// First line of the text form; Parse returns null unless the first line is exactly this.
        /// </summary>
        public const string Magic = "PMID1";
        public string Kind = "v1", Source = "full", Fingerprint = "", Code = "";
        /// <summary>
        /// '?' is the marker Part uses for a value that could not be read; SamePart lets it agree
        /// with anything.
        /// </summary>
        public string Name = "?", Volume = "?", Processor = "?", Board = "?";
        public string Value = "", Guid = "", Key = "";
        /// <summary>
        /// Whatever BindingFor was given as nowTicks; written in invariant digits so Parse reads it
        /// back the same way under any culture.
        /// </summary>
        public long At;
        /// <summary>
        /// Writes the magic line, then one key=value line per field in a fixed order, each ending
        /// in a newline; for example Kind v1 becomes the line kind=v1.
        /// </summary>
        public string ToText()
        {
            var sb = new System.Text.StringBuilder(Magic).Append('\n');
            Line(sb, "kind", Kind); Line(sb, "src", Source); Line(sb, "fp", Fingerprint); Line(sb, "code", Code);
            Line(sb, "name", Name); Line(sb, "vol", Volume); Line(sb, "cpu", Processor); Line(sb, "board", Board);
            Line(sb, "val", Value); Line(sb, "guid", Guid); Line(sb, "key", Key);
            Line(sb, "at", At.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        /// <summary>
        /// Null becomes empty, and CR or LF inside a value become spaces, so a value can never
        /// start a line of its own and be read back as another key.
        /// </summary>
        static void Line(System.Text.StringBuilder sb, string k, string v) { sb.Append(k).Append('=').Append((v ?? "").Replace('\n', ' ').Replace('\r', ' ')).Append('\n'); }
        /// <summary>
        /// Returns null for empty text, a wrong first line or an invalid record; otherwise every
        /// field comes from the text, not from the class defaults.
        /// </summary>
        public static IdentityBinding Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // CR is dropped first, so text saved with CRLF line ends parses the same as LF.
            var lines = text.Replace("\r", "").Split(new[] { '\n' });
            if (lines.Length < 2 || lines[0] != Magic) return null;
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='; lines with no '=' or
                // an empty key are skipped, and a repeated key keeps its last value.
                if (eq > 0) map[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1);
            }
            var b = new IdentityBinding();
            // A key missing from the text yields an empty string here, even for the parts whose
            // class default is '?'.
            b.Kind = Get(map, "kind"); b.Source = Get(map, "src"); b.Fingerprint = Get(map, "fp"); b.Code = Get(map, "code");
            b.Name = Get(map, "name"); b.Volume = Get(map, "vol"); b.Processor = Get(map, "cpu"); b.Board = Get(map, "board");
            b.Value = Get(map, "val"); b.Guid = Get(map, "guid"); b.Key = Get(map, "key");
            // A missing or unparsable at leaves the value at 0 rather than failing the parse.
            long at; long.TryParse(Get(map, "at"), NumberStyles.Integer, CultureInfo.InvariantCulture, out at); b.At = at;
            if ((b.Kind != "v1" && b.Kind != "v2") || b.Fingerprint.Length == 0) return null;
            // The code has to be the one LicenseKeys.RequestCodeFor gives for this fingerprint, so
            // a record whose fingerprint was changed without its code is refused.
            if (b.Code != LicenseKeys.RequestCodeFor(b.Fingerprint)) return null;
            return b;
        }
        static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }
    }
    // -------------------------------------------------------------- the identity

    public static class MachineIdentity
    {
        public const int WmiTimeoutMs = 3000;

        /// <summary>
        /// The readings taken by Read for one pass; Resolve, Matches and BindingFor all work from
        /// the same instance.
        /// </summary>
        public sealed class Inputs
        {
            public string Name = "";
            public Reading Volume, Processor, Board, Guid, Smbios;
            /// <summary>
            /// The machine name is not needed for a complete version 1 reading; only the three
            /// hardware parts are.
            /// </summary>
            public bool V1Complete { get { return Volume.Ok && Processor.Ok && Board.Ok; } }
            public string Describe()
            {
                return "name=" + Name + " vol=" + Volume + " cpu=" + Processor + " board=" + Board +
                    " guid=" + Guid + " smbios=" + Smbios;
            }
        }

        // One read, with every failure already turned into a Reading so the caller
        // never has to think about exceptions.
        public static Inputs Read(IMachineSources s)
        {
            // Each source is called once, in this order, and a source that throws does not stop
            // the others.
            return new Inputs
            {
                Name = Try(new StrFn(s.MachineName)),
                Volume = TryRead(s.VolumeSerial),
                Processor = TryRead(s.ProcessorId),
                Board = TryRead(s.BaseboardSerial),
                Guid = TryRead(s.MachineGuid),
                Smbios = TryRead(s.SmbiosUuid)
            };
        }
        delegate string StrFn();
        /// <summary>
        /// Any exception or null result becomes an empty name, which Part later shows as '?'.
        /// </summary>
        static string Try(StrFn f) { try { return f() ?? ""; } catch { return ""; } }
        static Reading TryRead(Func<Reading> f)
        {
            // A null Value is replaced with an empty string; an exception becomes a failed Reading
            // whose error is the exception type name, a colon and its message.
            try { var r = f(); if (r.Value == null) r.Value = ""; return r; }
            catch (Exception ex) { return Reading.Failed(ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Null or empty gives '?'; anything else is trimmed, so a value of only spaces gives an
        /// empty string, not '?'.
        /// </summary>
        public static string Part(string s) { return string.IsNullOrEmpty(s) ? "?" : s.Trim(); }
        /// <summary>
        /// A failed reading gives '?' whatever its Value holds.
        /// </summary>
        public static string Part(Reading r) { return r.Ok ? Part(r.Value) : "?"; }

        // version 1
        public static string V1Fingerprint(string name, string volume, string processor, string board)
        {
            // Joins the four parts behind fixed prefixes; name PC1, volume 1A2B, an unread
            // processor and an empty board give M:PC1|V:1A2B|P:?|B:?. SplitV1 undoes this.
            var sb = new System.Text.StringBuilder();
            sb.Append("M:").Append(Part(name)).Append('|');
            sb.Append("V:").Append(Part(volume)).Append('|');
            sb.Append("P:").Append(Part(processor)).Append('|');
            sb.Append("B:").Append(Part(board));
            return sb.ToString();
        }
        public static string V1Fingerprint(Inputs i)
        {
            // Failed readings come in as '?', which Part leaves unchanged.
            return V1Fingerprint(i.Name, Part(i.Volume), Part(i.Processor), Part(i.Board));
        }

        // ----------------------------------------------------------- version 2

        // What each vendor writes when it shipped no number. Compared after folding
        // case, so such a value never becomes part of an identity.
        static readonly string[] JunkWords = new[] {
            "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM", "DEFAULT STRING", "NONE",
            "NOT SPECIFIED", "NOT APPLICABLE", "NOT AVAILABLE", "N/A", "NA", "INVALID",
            "UNKNOWN", "NULL", "OEM", "O.E.M.", "SYSTEM SERIAL NUMBER",
            "BASE BOARD SERIAL NUMBER", "CHASSIS SERIAL NUMBER", "SERIAL NUMBER",
            "SYSTEM UUID", "0", "00", "1234567890", "123456789", "0123456789", "12345678",
            "XXXXXXXX", "EMPTY", "DEFAULT"
        };
        /// <summary>
        /// Matched after trimming, uppercasing and stripping outer braces, so a braced or
        /// lower-case form of these still counts.
        /// </summary>
        static readonly string[] JunkUuids = new[] {
            "03000200-0400-0500-0006-000700080009", "00020003-0004-0005-0006-000700080009",
            "12345678-1234-5678-90AB-CDDEEFAABBCC", "01234567-89AB-CDEF-0123-456789ABCDEF",
            "FEDCBA98-7654-3210-FEDC-BA9876543210"
        };

        /// <summary>
        /// True when a value cannot stand as an identity: null, blank, only separators, one
        /// character repeated, an exact junk word, or one of the listed UUIDs.
        /// </summary>
        public static bool IsJunk(string value)
        {
            if (value == null) return true;
            string t = value.Trim().ToUpperInvariant();
            if (t.Length == 0) return true;
            // Separators and dots are removed only for the emptiness and uniform checks; the word
            // and UUID checks below compare t.
            string norm = t.Replace("-", "").Replace(" ", "").Replace(":", "").Replace("{", "").Replace("}", "").Replace(".", "");
            if (norm.Length == 0) return true;
            bool uniform = true;
            // A value made of one repeated character is junk, so 0000-0000 normalizes to 00000000
            // and is refused; a single-character value is uniform too, since the loop never runs.
            for (int i = 1; i < norm.Length; i++) if (norm[i] != norm[0]) { uniform = false; break; }
            if (uniform) return true;
            // Only whole-value matches count, so NONE is junk but NONE1 is not.
            foreach (string w in JunkWords) if (t == w) return true;
            string u = t.Trim(new[] { '{', '}' });
            foreach (string g in JunkUuids) if (u == g) return true;
            return false;
        }

        // The cleaned form of a reading, or null when it is no good as an identity.
        public static string Clean(Reading r)
        {
            // A failed reading and a junk value both give null, which Resolve and Matches treat as
            // the source not answering.
            if (!r.Ok || IsJunk(r.Value)) return null;
            // Trims again after removing braces so spaces inside them go too; " {ab12-cd} "
            // becomes AB12-CD.
            return r.Value.Trim().Trim(new[] { '{', '}' }).Trim().ToUpperInvariant();
        }

        // The letter is part of the HASHED string, not only of the displayed id,
        // so values from different sources that happen to match are never
        // treated as one machine.
        static string Letter(string source)
        {
            // Any other source, install included, maps to R.
            if (source == "guid") return "G";
            if (source == "smbios") return "U";
            if (source == "volume") return "S";
            return "R";
        }
        /// <summary>
        /// BindingFor later stores the text after the first colon as the binding's Value, so
        /// V2|G:AB12 is bound with Value AB12.
        /// </summary>
        public static string V2Fingerprint(string source, string value)
        {
            return "V2|" + Letter(source) + ":" + value;
        }

        /// <summary>
        /// Resolve tries these in this order and takes the first that cleans to a value.
        /// </summary>
        static readonly string[] V2Sources = new[] { "guid", "smbios", "volume" };
        static Reading SourceReading(Inputs i, string source)
        {
            // Anything other than guid or smbios reads the volume, the only other entry in
            // V2Sources.
            switch (source) { case "guid": return i.Guid; case "smbios": return i.Smbios; default: return i.Volume; }
        }

        // A random 128-bit install id, as uppercase hex.
        public static string NewInstallId()
        {
            // 16 bytes from Host.Random, each written as two uppercase hex digits, give a
            // 32-character id.
            var bytes = new byte[16];
            Host.Random.GetBytes(bytes);
            var sb = new System.Text.StringBuilder(32);
            foreach (var b in bytes) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // ---------------------------------------------------------- bindings

        public static bool Matches(IdentityBinding b, Inputs i, IInstallIdStore ids)
        {
            // A null binding never matches.
            if (b == null) return false;
            // A Guid read that came back clean must agree with what the binding
            // holds.
            string guid = Clean(i.Guid);
            // Runs for every kind before the kind checks; it is skipped when either side has no
            // guid, so a missing or junk guid reading never rejects a binding.
            if (b.Guid.Length > 0 && guid != null && guid != b.Guid) return false;
            // Each stored part must agree with the current one, then the stored fingerprint must
            // rebuild from the stored parts, so a record whose parts and fingerprint disagree is
            // refused.
            if (b.Kind == "v1")
            {
                if (!SamePart(b.Name, Part(i.Name))) return false;
                if (!SamePart(b.Volume, i.Volume.Ok ? Part(i.Volume) : "?")) return false;
                if (!SamePart(b.Processor, i.Processor.Ok ? Part(i.Processor) : "?")) return false;
                if (!SamePart(b.Board, i.Board.Ok ? Part(i.Board) : "?")) return false;
                return b.Fingerprint == V1Fingerprint(b.Name, b.Volume, b.Processor, b.Board);
            }
            // Matches only when the store's id, trimmed and uppercased as Resolve writes it,
            // equals Value; a store that throws or is absent gives no match.
            if (b.Source == "install")
            {
                string have = null;
                try { have = ids == null ? null : ids.Load(); } catch { }
                return have != null && have.Trim().ToUpperInvariant() == b.Value;
            }
            // A v2 binding naming an unknown source never matches.
            if (Array.IndexOf(V2Sources, b.Source) < 0) return false;
            string now = Clean(SourceReading(i, b.Source));
            // When the source cleans to a value, that value alone decides.
            if (now != null) return now == b.Value;
            // It is not answering this time. A guid that still agrees is trusted;
            // otherwise the binding does not match.
            return b.Guid.Length > 0 && guid != null && guid == b.Guid;
        }
        // A part that could not be read never decides anything on its own.
        static bool SamePart(string then, string now) { if (then == "?" || now == "?") return true; return string.Equals(then, now, StringComparison.Ordinal); }

        // Which identity this machine should be enrolled under, and whether its
        // record is readable. No I/O except through the state delegate and the
        // install id store.
        public static MachineId Resolve(Inputs i, IdentityBinding binding, bool stateExists, Func<string, bool> opensState, IInstallIdStore ids)
        {
            // Collects a reason for each failed or skipped input; every returned MachineId carries
            // the text in Why.
            var why = new System.Text.StringBuilder();
            if (!i.Volume.Ok) why.Append("volume: ").Append(i.Volume.Error).Append("; ");
            if (!i.Processor.Ok) why.Append("cpu: ").Append(i.Processor.Error).Append("; ");
            if (!i.Board.Ok) why.Append("board: ").Append(i.Board.Error).Append("; ");

            // 1. a binding that still says this machine is this machine.
            if (binding != null && Matches(binding, i, ids))
            {
                // A matching binding keeps its own kind, source, fingerprint and code, and is
                // returned before any fresh fingerprint is computed.
                return new MachineId
                {
                    Kind = binding.Kind,
                    Source = binding.Source,
                    Fingerprint = binding.Fingerprint,
                    Code = binding.Code,
                    FromBinding = true,
                    Bindable = true,
                    Why = why.ToString()
                };
            }
            // Records why the binding was passed over; the steps below work from the raw readings
            // only.
            if (binding != null) why.Append("binding: no longer matches; ");

            // Computed once and reused by steps 2 and 3; unread parts appear in it as '?'.
            string v1fp = V1Fingerprint(i);

            // 2. version 1 still answers in full.
            if (i.V1Complete) return new MachineId
            {
                Kind = "v1", Source = "full",
                Fingerprint = v1fp, Code = LicenseKeys.RequestCodeFor(v1fp),
                Bindable = true, Why = why.ToString()
            };

            // 3. a record that opens with version 1 is this machine's, whatever
            //    the new reading looks like.
            if (stateExists && Opens(opensState, v1fp)) return new MachineId
            {
                Kind = "v1", Source = "partial",
                Fingerprint = v1fp, Code = LicenseKeys.RequestCodeFor(v1fp),
                Bindable = true, Why = why.ToString()
            };

            // 4. version 2, in order of how long the hardware keeps a value.
            MachineId id = null;
            // A failed or junk source is noted and skipped; the first clean one builds the id, so
            // a clean guid AB12 gives fingerprint V2|G:AB12.
            foreach (string src in V2Sources)
            {
                string v = Clean(SourceReading(i, src));
                // The reason is junk when the read worked but Clean refused the value, otherwise
                // the reading's own error.
                if (v == null) { why.Append(src).Append(": ").Append(SourceReading(i, src).Ok ? "junk" : SourceReading(i, src).Error).Append("; "); continue; }
                string fp = V2Fingerprint(src, v);
                id = new MachineId { Kind = "v2", Source = src, Fingerprint = fp, Code = LicenseKeys.RequestCodeFor(fp) };
                break;
            }

            // 5. a random install id -- always available.
            if (id == null)
            {
                // A stored install id is reused, so the machine keeps the same id across runs.
                string random = null;
                try { random = ids == null ? null : ids.Load(); } catch { }
                bool transient = false;
                // Only when none is stored is a new one made; if there is no store or saving
                // fails, the id is marked Ephemeral because the next run would make a different
                // one.
                if (string.IsNullOrEmpty(random))
                {
                    random = NewInstallId();
                    bool wrote = false;
                    try { wrote = ids != null && ids.Save(random); } catch { }
                    transient = !wrote;
                    if (!wrote) why.Append("install id: could not be stored; ");
                }
                // Normalized the same way Matches normalizes the loaded id, so a later install
                // binding compares equal.
                random = random.Trim().ToUpperInvariant();
                string fp = V2Fingerprint("install", random);
                id = new MachineId { Kind = "v2", Source = "install", Fingerprint = fp, Code = LicenseKeys.RequestCodeFor(fp), Ephemeral = transient };
            }
            // A record that does not open with this machine's key is left exactly
            // where it is -- another install may own it -- and this id is never
            // written over it. A stand-in id never writes a record either.
            id.Bindable = (!id.Ephemeral) && (!stateExists || Opens(opensState, id.Fingerprint));
            // Steps 1 to 3 return before this and are always Bindable; only ids from steps 4 and 5
            // can end up unbindable, and the note is added only when a record exists.
            if (!id.Bindable && stateExists) why.Append("state: kept as it is (it does not open with this stand-in); ");
            id.Why = why.ToString();
            return id;
        }
        /// <summary>
        /// A null delegate or one that throws counts as the record not opening.
        /// </summary>
        static bool Opens(Func<string, bool> opensState, string fp)
        {
            try { return opensState != null && opensState(fp); }
            catch { return false; }
        }

        // What to write into a binding for this machine, keeping the record it
        // already protects: the key and the Guid never change under the app's
        // feet.
        public static IdentityBinding BindingFor(MachineId id, Inputs i, IdentityBinding old, long nowTicks)
        {
            // Builds a fresh binding each time; only Guid and Key are carried over from old, and
            // only when old has the same fingerprint.
            var b = new IdentityBinding();
            b.Kind = id.Kind; b.Source = id.Source; b.Fingerprint = id.Fingerprint; b.Code = id.Code;
            if (id.Kind == "v1")
            {
                b.Name = Part(i.Name); b.Volume = Part(i.Volume); b.Processor = Part(i.Processor); b.Board = Part(i.Board);
                // the parts are taken back from the fingerprint itself, so the
                // binding always passes its own consistency check
                string[] parts = SplitV1(id.Fingerprint);
                // The readings set above stay only when the fingerprint does not split, for
                // example when it is not in M: form.
                if (parts != null) { b.Name = parts[0]; b.Volume = parts[1]; b.Processor = parts[2]; b.Board = parts[3]; }
            }
            else
            {
                int c = id.Fingerprint.IndexOf(':');
                // For V2|S:1A2B the text after the first colon, 1A2B, becomes Value, which Matches
                // compares with the cleaned reading.
                b.Value = c > 0 ? id.Fingerprint.Substring(c + 1) : "";
            }
            // A clean current guid wins; otherwise the old guid is kept for the same fingerprint,
            // else it is empty, which makes Matches skip the guid check.
            b.Guid = Clean(i.Guid) ?? (old != null && old.Fingerprint == id.Fingerprint ? old.Guid : "");
            // Key is carried over for the same fingerprint and cleared otherwise.
            b.Key = (old != null && old.Fingerprint == id.Fingerprint) ? old.Key : "";
            b.At = nowTicks;
            return b;
        }
        // The four values a version 1 fingerprint joins, or null when it is not
        // one.
        public static string[] SplitV1(string fp)
        {
            // Anything not starting with M: is not a version 1 fingerprint.
            if (fp == null || !fp.StartsWith("M:", StringComparison.Ordinal)) return null;
            int v = fp.LastIndexOf("|V:", StringComparison.Ordinal);
            int p = fp.LastIndexOf("|P:", StringComparison.Ordinal);
            int b = fp.LastIndexOf("|B:", StringComparison.Ordinal);
            // The last occurrence of each marker is used, and the three must come in V, P, B order
            // or the result is null.
            if (v < 0 || p < v || b < p) return null;
            // For M:PC1|V:1A2B|P:?|B:? the markers sit at 5, 12 and 16, giving PC1, 1A2B, ? and ?.
            return new[] { fp.Substring(2, v - 2), fp.Substring(v + 3, p - v - 3), fp.Substring(p + 3, b - p - 3), fp.Substring(b + 3) };
        }
    }

    // ================================================================ SMBIOS

    // The firmware's System UUID, read from a raw SMBIOS table: Type 1,
    // offsets 8..23.
    public static class Smbios
    {
        // type 1, minimum length 25, UUID at offsets 8..23.
        public static string SystemUuid(byte[] raw)
        {
            // Fewer than 8 bytes give null; the first 8 are a header, with the table's byte length
            // read at offset 4 by BitConverter, and structures start at offset 8.
            if (raw == null || raw.Length < 8) return null;
            int total = BitConverter.ToInt32(raw, 4);
            const int start = 8;
            // The walk stops at the shorter of the array and the stated length; a negative length
            // counts as 0.
            int end = Math.Min(raw.Length, start + Math.Max(0, total));
            int offset = start;
            while (offset + 4 <= end)
            {
                byte type = raw[offset], length = raw[offset + 1];
                // Each structure starts with a type byte and the length of its formatted part; a
                // length under 4 or one running past the end gives null.
                if (length < 4 || offset + length > end) return null;
                // Type 1 with at least 25 formatted bytes holds the UUID at formatted offsets 8 to
                // 23, all inside the length just checked.
                if (type == 1 && length >= 0x19)
                {
                    int u = offset + 8;
                    // SMBIOS stores the System UUID in a mixed-endian order: the
                    // first three fields are little-endian, so a firmware table
                    // byte sequence 00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E
                    // 0F is emitted "03020100-0504-0706-0809-0A0B0C0D0E0F".
                    var sb = new System.Text.StringBuilder(36);
                    // Each entry is a byte offset into the UUID in output order and -1 writes a
                    // hyphen; 16 bytes of two hex digits plus 4 hyphens give 36 characters.
                    var bytes = new[] { 3, 2, 1, 0, -1, 5, 4, -1, 7, 6, -1, 8, 9, -1, 10, 11, 12, 13, 14, 15 };
                    foreach (var j in bytes)
                    {
                        if (j < 0) sb.Append('-');
                        else sb.Append(raw[u + j].ToString("X2", CultureInfo.InvariantCulture));
                    }
                    return sb.ToString();
                }
                // Type 127 ends the table, so no System UUID is present.
                if (type == 127) return null;
                // After the formatted part comes a string set ending in two zero bytes; the next
                // structure starts just past the first zero pair, so bytes A, B, 0, 0 at 33 to 36
                // put it at 37.
                int q = offset + length;
                while (q + 1 < end && (raw[q] != 0 || raw[q + 1] != 0)) q++;
                offset = q + 2;
            }
            return null;
        }
    }

    // ============================================================ shop logic

    public static class MktMath
    {
        /// <summary>
        /// Names of the three prices a channel can base its price on; PriceFrom maps anything else
        /// to the list price.
        /// </summary>
        public const string PriceList = "price", PriceSale = "sale", PriceWholesale = "wholesale";

        // Which price the product is sold at in the shop.
        public static string PriceFrom(string s)
        {
            // Case and surrounding spaces are ignored; null, empty or unknown names give price.
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s == PriceSale || s == PriceWholesale) return s;
            return PriceList;
        }

        // The price the channel's markup is applied to. Falls back to the list
        // price when the named one is not set, so a product is never unsellable
        // because one number was left blank.
        public static long Base(string from, long price, long salePrice, long wholesale)
        {
            switch (PriceFrom(from))
            {
                // A sale price counts only when positive and below the list price; list 1000 with
                // sale 1200 stays 1000.
                case PriceSale: return salePrice > 0 && salePrice < price ? salePrice : price;
                // A wholesale price of 0 or less falls back to the list price.
                case PriceWholesale: return wholesale > 0 ? wholesale : price;
                default: return price;
            }
        }

        // What a price becomes on one channel. Rounded UP to the channel's own
        // step.
        public static long ChannelPrice(long basePrice, long markupPctH, long roundStep)
        {
            if (basePrice <= 0) return 0;
            // markupPctH is in hundredths of a percent, clamped to -9999 so the factor stays at
            // least 0.0001; base 1990 at 1500 (15%) gives 2288.5, rounded to 2289.
            long p = (long)System.Math.Round(basePrice * (1m + System.Math.Max(-9999, markupPctH) / 10000m), System.MidpointRounding.AwayFromZero);
            // Rounds up to the step: with step 10, 2289 becomes (2289 + 9) / 10 * 10 = 2290. A
            // step of 0 or 1 leaves the price as is.
            if (roundStep > 1) p = (p + roundStep - 1) / roundStep * roundStep;
            return System.Math.Max(0, p);
        }
        // What is on hand to sell online: the tracked count or the entered
        // quantity, less what is reserved and less the safety buffer. Never
        // negative.
        public static long Available(long onHandThousandths, bool tracked, long reservedUnits, long buffer, long untrackedQty)
        {
            // Tracked stock is held in thousandths and floored to whole units, so 5750 gives 5 and
            // -1500 gives -2; an untracked quantity below 0 counts as 0.
            long stock = tracked ? (long)System.Math.Floor(onHandThousandths / 1000m) : System.Math.Max(0, untrackedQty);
            // Negative reserved or buffer values count as 0; 5 on hand, 1 reserved and a buffer of
            // 2 leave 2.
            return System.Math.Max(0, stock - System.Math.Max(0, reservedUnits) - System.Math.Max(0, buffer));
        }
        public static bool Tracked(bool hasRow, long qtyThousandths, long par)
        {
            // Stock counts as tracked only when a row exists and its par is above 0.
            return hasRow && par > 0;
        }
        public static bool Mismatch(long ours, long theirs, long tolerance)
        {
            // A difference equal to the tolerance is not a mismatch; a negative tolerance acts as
            // 0, so any difference counts.
            return System.Math.Abs(ours - theirs) > System.Math.Max(0, tolerance);
        }
        public static long Fee(long total, long feePctH, long feeFixed, long reported)
        {
            // Any reported fee of 0 or more is used as is; a negative value means none was
            // reported.
            if (reported >= 0) return reported;
            if (total <= 0) return 0;
            // feePctH is in hundredths of a percent: a total of 10000 at 1250 (12.5%) plus a fixed
            // 50 gives 1300. Negative rates and fixed fees count as 0.
            return (long)System.Math.Round(total * System.Math.Max(0, feePctH) / 10000m, System.MidpointRounding.AwayFromZero) + System.Math.Max(0, feeFixed);
        }
        public static long FeeVat(long fee, long vatPctH)
        {
            // VAT on the fee at the same scale: 1300 at 2000 (20%) gives 260.
            return fee > 0 && vatPctH > 0 ? (long)System.Math.Round(fee * vatPctH / 10000m, System.MidpointRounding.AwayFromZero) : 0;
        }
        public static long Payout(long total, long fee, long feeVat)
        {
            // A negative fee or VAT counts as 0, but the payout itself may come out negative.
            return total - System.Math.Max(0, fee) - System.Math.Max(0, feeVat);
        }
        public static decimal CommissionPct(long total, long fee)
        {
            // The fee as a percent of the total to two decimals, so 1300 of 10000 gives 13.00; 0
            // when either is not positive.
            return total > 0 && fee > 0 ? System.Math.Round(fee * 100m / total, 2, System.MidpointRounding.AwayFromZero) : 0m;
        }
        public static long VatInside(long gross, long vatPctH)
        {
            // The VAT already inside a gross amount: 1200 at 2000 (20%) has a net of 1200 * 10000
            // / 12000 = 1000, so 200 is returned.
            return gross > 0 && vatPctH > 0 ? gross - (long)System.Math.Round(gross * 10000m / (10000 + vatPctH), System.MidpointRounding.AwayFromZero) : 0;
        }
        public static long ShopUnitPrice(long grossUnit, long vatPctH, bool vatAdded)
        {
            // When VAT was added, the net unit price by the same division, 1200 becoming 1000 at
            // 20%; otherwise the gross price unchanged.
            return vatAdded && vatPctH > 0 && grossUnit > 0
                ? (long)System.Math.Round(grossUnit * 10000m / (10000 + vatPctH), System.MidpointRounding.AwayFromZero) : grossUnit;
        }
        // Which products a rule applies to at all.
        public static bool Included(string scope, System.Collections.Generic.ICollection<string> cats, System.Collections.Generic.ICollection<string> pids, System.Collections.Generic.ICollection<string> exclude, string pid, string cat, bool active)
        {
            // Inactive rules and empty product ids never apply.
            if (!active || string.IsNullOrEmpty(pid)) return false;
            // An excluded product is left out whatever the scope says.
            if (exclude != null && exclude.Contains(pid)) return false;
            switch (Scope(scope))
            {
                // A null category is looked up as the empty string; an unknown scope falls through
                // to all products.
                case ScopeCategories: return cats != null && cats.Contains(cat ?? "");
                case ScopeProducts: return pids != null && pids.Contains(pid);
                default: return true;
            }
        }

        public const string ScopeAll = "all", ScopeCategories = "categories", ScopeProducts = "products";
        public static string Sku(string pid, int max = 40)
        {
            // Trimmed and cut to at most max characters; null gives an empty string.
            pid = (pid ?? "").Trim();
            return pid.Length <= max ? pid : pid.Substring(0, max);
        }
        public static string Gtin(string barcode)
        {
            string d = (barcode ?? "").Trim();
            // Only all-digit codes of 8, 12, 13 or 14 characters are considered; anything else
            // gives an empty string.
            if (d.Length != 8 && d.Length != 12 && d.Length != 13 && d.Length != 14) return "";
            foreach (char c in d) if (c < '0' || c > '9') return "";
            int sum = 0;
            // Weights run leftwards from the digit before the check digit as 3, 1, 3 and so on;
            // for 4006381333931 the sum is 89, so the check digit must be (10 - 9) % 10 = 1, which
            // it is.
            for (int i = d.Length - 2, weight = 3; i >= 0; i--, weight = weight == 3 ? 1 : 3)
                sum += (d[i] - '0') * weight;
            return (10 - sum % 10) % 10 == d[d.Length - 1] - '0' ? d : "";
        }
        public static string GtinType(string gtin)
        {
            // 13 digits give ean, 12 give upc, empty gives empty, and any other length, such as 8
            // or 14, gives gtin.
            return (gtin ?? "").Length == 13 ? "ean" : (gtin ?? "").Length == 12 ? "upc" : (gtin ?? "").Length == 0 ? "" : "gtin";
        }
        public static string Fingerprint(params object[] parts)
        {
            var text = new System.Text.StringBuilder();
            // Each part is written in the invariant culture and followed by the unit separator
            // U+001F, so ("ab", "c") and ("a", "bc") hash differently; a null part becomes empty.
            foreach (var part in parts) text.Append(System.Convert.ToString(part, System.Globalization.CultureInfo.InvariantCulture) ?? "").Append('\u001F');
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text.ToString()));
                var sb = new System.Text.StringBuilder();
                // Only the first 10 bytes of the SHA-256 are kept, giving 20 lowercase hex
                // characters.
                for (int i = 0; i < 10; i++) sb.Append(hash[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        // The sum of several channel rows.
        public static Row Total(IEnumerable<Row> rows)
        {
            // With no rows the total is all zeros with empty channel and name.
            var total = new Row { Channel = "", Name = "" };
            foreach (var r in rows) total.Add(r);
            return total;
        }

        // One channel's sales figures.
        public sealed class Row
        {
            public string Channel = "", Name = "";
            public long Orders, Sales, Returns, ReturnCount, Fees, FeeVat, Open, Cancelled, Rejected;
            /// <summary>
            /// Open, cancelled and rejected counts do not enter Net.
            /// </summary>
            public long Net { get { return Sales - Returns - Fees - FeeVat; } }
            public long Average
            {
                // Sales per order rounded half away from zero: 1000 over 3 orders gives 333; no
                // orders gives 0.
                get { return Orders <= 0 ? 0 : (long)System.Math.Round((decimal)Sales / Orders, System.MidpointRounding.AwayFromZero); }
            }
            public void Add(Row o)
            {
                // Adds every numeric field; Channel and Name of this row stay as they are.
                Orders += o.Orders; Sales += o.Sales; Returns += o.Returns; ReturnCount += o.ReturnCount;
                Fees += o.Fees; FeeVat += o.FeeVat; Open += o.Open; Cancelled += o.Cancelled; Rejected += o.Rejected;
            }
        }

        public static string Scope(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            // Anything other than categories or products, after trimming and lowercasing, means
            // all.
            return s == ScopeCategories || s == ScopeProducts ? s : ScopeAll;
        }

    }

    // ============================================================ master key

    public static class MasterKey
    {
        /// <summary>
        /// Fixed salt used in every derivation, so the same key always gives the same hash.
        /// </summary>
        const string Salt = "SolsaTec master key v1";
        /// <summary>
        /// Iteration count shared by HashOf and Matches; hashes only compare when both use the same
        /// value.
        /// </summary>
        const int Rounds = 200000;
        const string HashHex = "7d388681a24bab76c8b511e6a5b6d1d6e1bb49b7d08b6e9842b69381415daae5";
        /// <summary>
        /// When set, used in place of the built-in hash by Configured, Matches and MatchesTyped.
        /// </summary>
        internal static byte[] HashForTests;
        /// <summary>
        /// Decoded only when the hex text is 64 characters, that is 32 bytes; otherwise it stays
        /// null and Configured depends on HashForTests alone.
        /// </summary>
        static readonly byte[] Hash = HashHex.Length == 64 ? FromHex(HashHex) : null;

        public static bool Configured { get { return HashForTests != null || Hash != null; } }

        public static bool Matches(string typed)
        {
            // With no hash available every key is refused.
            byte[] hash = HashForTests ?? Hash;
            return hash != null && Matches(typed, hash);
        }
        public static bool MatchesTyped(string typed) { return MatchesTyped(typed, HashForTests ?? Hash); }
        // Also accepts the key typed in the wrong case.
        public static bool MatchesTyped(string typed, byte[] hash)
        {
            if (typed == null || hash == null) return false;
            if (Matches(typed, hash)) return true;
            // A key typed in lower or mixed case is tried again uppercased, so abcd-1234 also
            // matches a hash made from ABCD-1234; the second try is skipped when uppercasing
            // changes nothing.
            string upper = typed.ToUpperInvariant();
            return upper != typed && Matches(upper, hash);
        }

        // At most 16 letters and digits, separated only by '-' or ' ', and in
        // groups of no more than four when separated.
        public static bool KeyShaped(string text)
        {
            // Null or empty text passes.
            if (string.IsNullOrEmpty(text)) return true;
            int count = 0, run = 0, longest = 0;
            bool separated = false;
            foreach (char ch in text)
            {
                bool alnum = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9');
                if (alnum) { count++; run++; if (run > longest) longest = run; }
                else if (ch == '-' || ch == ' ') { separated = true; run = 0; }
                else return false;
            }
            // ABCD-EFGH-1234-5678 has 16 characters in runs of 4 and passes, ABCDE-F fails on a
            // run of 5, and ABCDEFGH passes because nothing separates it.
            if (count > 16) return false;
            return !separated || longest <= 4;
        }

        public static bool StampApplies(string activatedBy, string stampedMachine, string machine, bool licensed)
        {
            // Applies only to a licensed install activated by master.
            if (!licensed || activatedBy != "master") return false;
            // An empty stamp applies on any machine; otherwise both machine values must be equal
            // after LicenseKeys.Normalize.
            return string.IsNullOrEmpty(stampedMachine) || LicenseKeys.Normalize(stampedMachine) == LicenseKeys.Normalize(machine);
        }

        public static bool Matches(string typed, byte[] hash)
        {
            if (typed == null) return false;
            // The key is trimmed before hashing, as HashOf does, and must then be 6 to 64
            // characters long.
            string key = typed.Trim();
            if (key.Length < 6 || key.Length > 64) return false;
            byte[] derived = Pbkdf2Sha256(System.Text.Encoding.UTF8.GetBytes(key), System.Text.Encoding.UTF8.GetBytes(Salt), Rounds, 32);
            int diff = 0;
            // ORs the XOR of every byte pair, so all 32 bytes are compared before the answer is
            // known and any difference leaves diff non-zero.
            for (int i = 0; i < 32; i++) diff |= derived[i] ^ hash[i];
            return diff == 0;
        }

        public static byte[] HashOf(string key)
        {
            // Produces the value Matches compares against for the same key.
            return Pbkdf2Sha256(System.Text.Encoding.UTF8.GetBytes(key.Trim()), System.Text.Encoding.UTF8.GetBytes(Salt), Rounds, 32);
        }

        public static byte[] Pbkdf2Sha256(byte[] password, byte[] salt, int rounds, int length)
        {
            // PBKDF2 with HMAC-SHA256 keyed by the password: per block, U1 is the HMAC of salt
            // plus block number, each further U is the HMAC of the one before, and the block is
            // the XOR of all of them.
            using (var hmac = new System.Security.Cryptography.HMACSHA256(password))
            {
                var output = new byte[length];
                int written = 0;
                for (int block = 1; written < length; block++)
                {
                    var seed = new byte[salt.Length + 4];
                    Buffer.BlockCopy(salt, 0, seed, 0, salt.Length);
                    // The block number is appended as 4 big-endian bytes, starting at 1.
                    seed[salt.Length] = (byte)(block >> 24);
                    seed[salt.Length + 1] = (byte)(block >> 16);
                    seed[salt.Length + 2] = (byte)(block >> 8);
                    seed[salt.Length + 3] = (byte)block;
                    byte[] u = hmac.ComputeHash(seed);
                    var t = (byte[])u.Clone();
                    for (int r = 1; r < rounds; r++)
                    {
                        u = hmac.ComputeHash(u);
                        for (int j = 0; j < t.Length; j++) t[j] ^= u[j];
                    }
                    // The last block is cut to what is still needed: 32 bytes take one block,
                    // while 40 would take a second one cut to 8 bytes.
                    int take = Math.Min(t.Length, length - written);
                    Buffer.BlockCopy(t, 0, output, written, take);
                    written += take;
                }
                return output;
            }
        }

        public static byte[] FromHex(string hex)
        {
            // Two hex digits per byte, so 0aff gives 0x0A and 0xFF; an odd trailing digit is
            // ignored.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
