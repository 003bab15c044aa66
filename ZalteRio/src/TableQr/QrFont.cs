/*
 * Turns a line of text into glyph outlines from a gzip-packed font resource. Faces loads the
 * resource once under a lock and caches two faces, each holding glyphs keyed by code point and
 * form. Line and Width both pass the text through Visual, which splits it into direction runs,
 * orders them and shapes the Arabic runs, so a measured width matches the drawn line. Line then
 * hands each glyph to Draw, which decodes its outline into an ArtPath at the pen position. Line,
 * Width and CanPrint all read the second face.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZalteRio.TableQr
{
    /// <summary>
    /// Glyph outlines for the sticker text, read from an embedded resource, with simple Arabic
    /// shaping and right-to-left ordering, so text is drawn as paths instead of a system font.
    /// </summary>
    public static class QrFont
    {
        private sealed class Glyph { public int Advance, Count; public byte[] Data; }
        private sealed class Face { public int Em, Ascent, Descent; public Dictionary<int, Glyph> G = new Dictionary<int, Glyph>(); }
        private struct Vis { public Glyph G; }
        private static Face[] _faces;
        private static readonly object _lock = new object();

        private static Face[] Faces()
        {
            lock (_lock)
            {
                if (_faces != null) return _faces;
                using (Stream s = typeof(QrFont).Assembly.GetManifestResourceStream("tableqr/qrfont.bin"))
                {
                    if (s == null) throw new InvalidOperationException("tableqr/qrfont.bin missing");
                    // The first four bytes of the resource are read and skipped; the gzip data
                    // starts after them.
                    var head = new byte[4]; s.Read(head, 0, 4);
                    using (var raw = new MemoryStream())
                    using (var gz = new GZipStream(s, CompressionMode.Decompress))
                    {
                        gz.CopyTo(raw);
                        var br = new System.IO.BinaryReader(new MemoryStream(raw.ToArray()));
                        var faces = new Face[2];
                        for (int f = 0; f < 2; f++)
                        {
                            br.ReadInt32();
                            var face = new Face { Em = br.ReadUInt16(), Ascent = br.ReadInt16(), Descent = br.ReadInt16() };
                            uint n = br.ReadUInt32();
                            for (uint i = 0; i < n; i++)
                            {
                                int cp = br.ReadUInt16(), form = br.ReadByte();
                                var g = new Glyph { Advance = br.ReadUInt16(), Count = br.ReadUInt16() };
                                g.Data = br.ReadBytes(br.ReadInt32());
                                // Glyphs are keyed as code point × 8 + form, so all forms of a
                                // character share one dictionary. For example, U+0628 form 1 is
                                // stored under 1576 × 8 + 1 = 12609.
                                face.G[cp * 8 + form] = g;
                            }
                            faces[f] = face;
                        }
                        _faces = faces; return faces;
                    }
                }
            }
        }

        // ----- shaping tables -----
        private const string RightJoining = "اأإآدذرزوؤةىژڈڑۆۇۈۋۅۉےۃ";
        private const string NonJoining = "ء";
        private static bool IsArabic(char c) { return (c >= 0x0620 && c <= 0x064A) || (c >= 0x066E && c <= 0x06D3); }
        private static bool IsMark(char c) { return (c >= 0x064B && c <= 0x065F) || c == 0x0670 || c == 0x0640; }
        private static bool IsNeutral(char c) { return !IsArabic(c) && !char.IsLetterOrDigit(c); }
        /// <summary>
        /// Every Arabic letter joins the letter before it except hamza. JoinsNext also excludes the
        /// letters in RightJoining, which connect only backward.
        /// </summary>
        private static bool Joins(char c) { return IsArabic(c) && NonJoining.IndexOf(c) < 0; }
        private static bool JoinsNext(char c) { return Joins(c) && RightJoining.IndexOf(c) < 0; }

        /// <summary>
        /// Falls back to the form-0 glyph when the requested form is missing. It returns null when
        /// the character has no glyph at all, and callers then skip that character.
        /// </summary>
        private static Glyph Find(Face f, int cp, int form)
        {
            Glyph g;
            if (f.G.TryGetValue(cp * 8 + form, out g)) return g;
            if (form != 0 && f.G.TryGetValue(cp * 8, out g)) return g;
            return null;
        }

        private static List<Glyph> ShapeArabic(Face f, string run)
        {
            var src = new StringBuilder();
            foreach (char c in run) if (!IsMark(c)) src.Append(c);
            string text = src.ToString();
            var outp = new List<Glyph>();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // left means the previous letter connects forward into this one. right means this
                // letter connects forward and the next letter accepts the join. Form 2 is used for
                // both, 3 for left only, 1 for right only and 0 for neither.
                bool left = i > 0 && JoinsNext(text[i - 1]);
                bool right = i + 1 < text.Length && JoinsNext(c) && Joins(text[i + 1]);
                // A lam followed by an alef variant becomes one ligature glyph, stored under the
                // alef's code point with form 4, or 5 when the lam is joined from the letter
                // before. Both characters are consumed; if the ligature is missing, the lam is
                // shaped normally.
                if (c == 'ل' && i + 1 < text.Length && "اآأإ".IndexOf(text[i + 1]) >= 0)
                {
                    Glyph lig;
                    if (f.G.TryGetValue(text[i + 1] * 8 + (left ? 5 : 4), out lig)) { outp.Add(lig); i++; continue; }
                }
                int form;
                if (left && right) form = 2; else if (left) form = 3; else if (right) form = 1; else form = 0;
                // Brackets are swapped because the run is reversed afterwards, so each bracket
                // still faces its enclosed text.
                int cp = c == ')' ? '(' : c == '(' ? ')' : c == ']' ? '[' : c == '[' ? ']' : (int)c;
                var g = Find(f, cp, Joins(c) ? form : 0);
                if (g != null) outp.Add(g);
            }
            return outp;
        }

        private static List<Glyph> Visual(Face f, string text, bool rtlBase)
        {
            string src = (text ?? "").Replace("\u200F", "").Replace("\u200E", "").Replace("\u202A", "").Replace("\u202C", "").Replace("\u00A0", " ");
            var runs = new List<KeyValuePair<int, string>>();
            var cur = new StringBuilder(); int curType = -1;
            foreach (char c in src)
            {
                // Run types are 1 for Arabic letters and marks, 0 for neutrals, and 2 for letters
                // and digits of other scripts. Neutrals that follow a strong run are added to that
                // run, so only neutrals at the very start form a type-0 run.
                int t = (IsArabic(c) || IsMark(c)) ? 1 : (IsNeutral(c) ? 0 : 2);
                if (t == 0 && curType > 0) { cur.Append(c); continue; }
                if (t != curType)
                {
                    if (cur.Length > 0) runs.Add(new KeyValuePair<int, string>(curType, cur.ToString()));
                    cur.Clear(); curType = t;
                }
                cur.Append(c);
            }
            if (cur.Length > 0) runs.Add(new KeyValuePair<int, string>(curType, cur.ToString()));
            bool rtl = rtlBase;
            // The first strong run sets the direction, starting from rtlBase. When rtlBase is set,
            // any Arabic run keeps the line right-to-left.
            foreach (var r in runs) { if (r.Key == 1) { rtl = true; break; } if (r.Key == 2) { rtl = false; break; } }
            if (rtlBase) foreach (var r in runs) { if (r.Key == 1) rtl = true; }

            var res = new List<Glyph>();
            // Glyphs come out in left-to-right drawing order, so a right-to-left line visits its
            // runs last to first. For "طاولة 5" the runs are "طاولة " and "5": the 5 is emitted
            // first, then the space, then the reversed shaped letters.
            int idx = rtl ? runs.Count - 1 : 0, step = rtl ? -1 : 1;
            for (; idx >= 0 && idx < runs.Count; idx += step)
            {
                var run = runs[idx]; string s = run.Value;
                if (run.Key == 1)
                {
                    string trail = "";
                    // Neutrals trailing an Arabic run are split off. In a right-to-left line they
                    // are reversed, mirrored and placed left of the letters; otherwise they follow
                    // the letters.
                    while (s.Length > 0 && IsNeutral(s[s.Length - 1])) { trail = s[s.Length - 1] + trail; s = s.Substring(0, s.Length - 1); }
                    var shaped = ShapeArabic(f, s);
                    shaped.Reverse();
                    if (rtl) { Add(res, f, Rev(trail), true); res.AddRange(shaped); }
                    else { res.AddRange(shaped); Add(res, f, trail, false); }
                }
                else if (run.Key == 2)
                {
                    string lead = "";
                    // A non-Arabic run has its trailing neutrals split off the same way. They go
                    // left of it, reversed and mirrored, in a right-to-left line and right of it
                    // otherwise, while the run's own letters keep their order.
                    while (s.Length > 0 && IsNeutral(s[s.Length - 1])) { lead = s[s.Length - 1] + lead; s = s.Substring(0, s.Length - 1); }
                    if (rtl) Add(res, f, Rev(lead), true);
                    Add(res, f, s, false);
                    if (!rtl) Add(res, f, lead, false);
                }
                else Add(res, f, rtl ? Rev(s) : s, rtl);
            }
            return res;
        }

        private static string Rev(string s) { char[] a = s.ToCharArray(); Array.Reverse(a); return new string(a); }
        private static void Add(List<Glyph> res, Face f, string s, bool mirror)
        {
            foreach (char c in s)
            {
                char k = c;
                if (mirror) { if (c == '(') k = ')'; else if (c == ')') k = '('; else if (c == '[') k = ']'; else if (c == ']') k = '['; }
                var g = Find(f, k, 0);
                if (g != null) res.Add(g);
            }
        }

        /// <summary>Whether the font carries a glyph for every printable character of the text.</summary>
        public static bool CanPrint(string text)
        {
            // Null or empty text passes. Whitespace, marks and control characters are not checked,
            // and each other character only needs a form-0 glyph, which Find falls back to when
            // drawing.
            var face = Faces()[1];
            foreach (char c in text ?? "")
                if (!char.IsWhiteSpace(c) && !IsMark(c) && !char.IsControl(c) && Find(face, c, 0) == null) return false;
            return true;
        }

        /// <summary>Decode one glyph into path ops: move/line/quad/cubic, close.</summary>
        private static void Draw(ArtPath p, Glyph g, double x, double y, double s)
        {
            var d = g.Data; int pos = 0;
            // Coordinates are little-endian signed 16-bit font units. y is subtracted because font
            // y grows upward while page y grows downward, which puts font y = 0 on the given
            // baseline.
            Func<double> rx = () => { double v = (short)(d[pos] | (d[pos + 1] << 8)); pos += 2; return x + v * s; };
            Func<double> ry = () => { double v = (short)(d[pos] | (d[pos + 1] << 8)); pos += 2; return y - v * s; };
            for (int i = 0; i < g.Count; i++)
            {
                // Command bytes 0 to 3 select move, line, quadratic or cubic, with 1, 1, 2 or 3
                // points. Any other byte closes the contour and reads no coordinates.
                switch (d[pos++])
                {
                    case 0: { double a=rx(), b=ry(); p.M(a,b); break; }
                    case 1: { double a=rx(), b=ry(); p.L(a,b); break; }
                    case 2: { double a=rx(), b=ry(), c=rx(), e=ry(); p.Q(a,b,c,e); break; }
                    case 3: { double a=rx(), b=ry(), c=rx(), e=ry(), f=rx(), h=ry(); p.C(a,b,c,e,f,h); break; }
                    default: p.Z(); break;
                }
            }
        }

        /// <summary>Lay text out and return it as glyph outlines in page space.</summary>
        public static ArtPath Line(string text, double x, double y, double size, bool bold, bool arabic)
        {
            var p = new ArtPath();
            Face f = Faces()[1];
            // The base direction comes from the first character alone. Visual can still switch the
            // line to right-to-left when its first strong run is Arabic.
            bool rtl = IsArabic((text ?? "").Length > 0 ? text[0] : ' ');
            foreach (var g in Visual(f, text, rtl))
            {
                Draw(p, g, x, y, size / f.Em);
                // The pen moves right by the advance, scaled from font units to page units. With
                // Em 1000 and size 4, an advance of 600 adds 2.4.
                x += g.Advance * size / f.Em;
            }
            return p;
        }

        /// <summary>Advance width of the same line (for measuring, so a long value can shrink to fit).</summary>
        public static double Width(string text, double size, bool bold, bool arabic)
        {
            Face f = Faces()[1];
            bool rtl = IsArabic((text ?? "").Length > 0 ? text[0] : ' ');
            double w = 0;
            foreach (var g in Visual(f, text, rtl)) w += g.Advance * size / f.Em;
            return w;
        }
    }
}
