/*
 * Builds page drawings in millimetres and serialises them into a PDF 1.4 byte array. ArtPath
 * records move, line, quadratic, cubic and close commands over a flat coordinate list; ArtPage
 * collects ArtOps in drawing order; ArtPdf.Write replays each page into a Flate-compressed content
 * stream, converting millimetres to points and flipping y. Each distinct QrImage instance becomes
 * one image object shared by every page that draws it. Clip and EndClip emit a graphics-state push
 * and pop, so every Clip must be matched by a later EndClip on the same page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

// A small vector-graphics writer for the Table QR tent cards.

namespace ZalteRio.TableQr
{
    public sealed class QrImage
    {
        public int W, H;
        /// <summary>
        /// Row-major pixels, four bytes each in r, g, b, a order as AddImage reads them; length
        /// must be at least W*H*4.
        /// </summary>
        public byte[] Rgba; // truecolour + alpha

        /// <summary>
        /// Keeps the given array itself, so later changes to it show up in any PDF written
        /// afterwards.
        /// </summary>
        public QrImage(int w, int h, byte[] rgba)
        {
            W = w;
            H = h;
            Rgba = rgba;
        }
    }

    // A path built from five primitives.
    public sealed class ArtPath
    {
        /// <summary>
        /// Each command consumes a fixed run of Pt values (M and L 2, Q 4, C 6, Z none); PathOps
        /// relies on this to walk both lists in step.
        /// </summary>
        public readonly List<byte> Cmd = new List<byte>();   // 0 M, 1 L, 2 Q, 3 C, 4 Z
        public readonly List<double> Pt = new List<double>();

        public ArtPath M(double x, double y)
        { Cmd.Add(0); Pt.Add(x); Pt.Add(y); return this; }

        public ArtPath L(double x, double y)
        { Cmd.Add(1); Pt.Add(x); Pt.Add(y); return this; }

        public ArtPath Q(double cx, double cy, double x, double y)
        { Cmd.Add(2); Pt.Add(cx); Pt.Add(cy); Pt.Add(x); Pt.Add(y); return this; }

        public ArtPath C(double a, double b, double c, double d, double x, double y)
        { Cmd.Add(3); Pt.Add(a); Pt.Add(b); Pt.Add(c); Pt.Add(d); Pt.Add(x); Pt.Add(y); return this; }

        public ArtPath Z() { Cmd.Add(4); return this; }

        public ArtPath Rect(double x, double y, double w, double h)
        {
            return M(x, y).L(x + w, y).L(x + w, y + h).L(x, y + h).Z();
        }

        /// <summary>
        /// Example: w=10, h=6, r=5 clamps r to 3, so the short sides become full semicircles.
        /// </summary>
        public ArtPath Round(double x, double y, double w, double h, double r)
        {
            if (r <= 0) return Rect(x, y, w, h);
            r = Math.Min(r, Math.Min(w, h) / 2);
            // Control points are measured from the corner, so their distance from each arc
            // endpoint is r*(1-0.4477)=0.5523*r, the same circle approximation Ellipse uses.
            const double k = 0.4477; // quarter-circle control-point factor
            double a = r * k;
            M(x + r, y)
                .L(x + w - r, y).C(x + w - a, y, x + w, y + a, x + w, y + r)
                .L(x + w, y + h - r).C(x + w, y + h - a, x + w - a, y + h, x + w - r, y + h)
                .L(x + r, y + h).C(x + a, y + h, x, y + h - a, x, y + h - r)
                .L(x, y + r).C(x, y + a, x + a, y, x + r, y)
                .Z();
            return this;
        }

        public ArtPath Circle(double cx, double cy, double r)
        {
            // The radius is exactly half the square's side, so Round's clamp leaves it unchanged
            // and the four corners form a full circle.
            return Round(cx - r, cy - r, 2 * r, 2 * r, r);
        }

        public ArtPath Ellipse(double cx, double cy, double rx, double ry)
        {
            // Starts at the rightmost point and draws four quarter arcs, the first one toward
            // larger y, which is downward on the page.
            const double k = 0.5523;
            return M(cx + rx, cy)
                .C(cx + rx, cy + ry * k, cx + rx * k, cy + ry, cx, cy + ry)
                .C(cx - rx * k, cy + ry, cx - rx, cy + ry * k, cx - rx, cy)
                .C(cx - rx, cy - ry * k, cx - rx * k, cy - ry, cx, cy - ry)
                .C(cx + rx * k, cy - ry, cx + rx, cy - ry * k, cx + rx, cy)
                .Z();
        }

        // Rotate by a radians and scale by s about (0,0), then translate by (dx,dy).
        public ArtPath Placed(double dx, double dy, double a, double s)
        {
            // Returns a new path and leaves this one unchanged; commands are copied as they are
            // because only the coordinates move.
            var o = new ArtPath();
            o.Cmd.AddRange(Cmd);
            // With the y-down page coordinates, a positive angle turns clockwise on the page.
            // Example: a=π/2, s=2 maps (1,0) to (dx, dy+2).
            double cs = Math.Cos(a) * s, sn = Math.Sin(a) * s;
            for (int i = 0; i < Pt.Count; i += 2)
            {
                double x = Pt[i], y = Pt[i + 1];
                o.Pt.Add(x * cs - y * sn + dx);
                o.Pt.Add(x * sn + y * cs + dy);
            }
            return o;
        }

        /// <summary>
        /// Commands and points are appended together so they stay aligned; no move is inserted, so
        /// the appended path should begin with M.
        /// </summary>
        public void Append(ArtPath o)
        {
            Cmd.AddRange(o.Cmd);
            Pt.AddRange(o.Pt);
        }
    }


    public sealed class ArtOp
    {
        /// <summary>
        /// Selects which fields matter: Path and Color for fills, plus Width, Dash and RoundCap for
        /// strokes, Path alone for clips, and Image with X, Y, W, H for images.
        /// </summary>
        public ArtOpKind Kind;
        public ArtPath Path;
        public string Color;      // #rrggbb
        public double Width;      // stroke width, mm
        /// <summary>
        /// Dash lengths are in millimetres and are converted to points when emitted.
        /// </summary>
        public double[] Dash;     // null = solid
        public bool RoundCap;
        public QrImage Image;     // for Kind == Image
        public double X, Y, W, H; // image rect, mm, top-left origin
    }

    public sealed class ArtPage
    {
        public readonly List<ArtOp> Ops = new List<ArtOp>();
        public double W, H; // millimetres

        public ArtPage(double w, double h) { W = w; H = h; }

        public void Fill(ArtPath p, string color)
        { Ops.Add(new ArtOp { Kind = ArtOpKind.Fill, Path = p, Color = color }); }

        public void Stroke(ArtPath p, string color, double width, double[] dash = null, bool roundCap = false)
        {
            Ops.Add(new ArtOp { Kind = ArtOpKind.Stroke, Path = p, Color = color, Width = width,
                Dash = dash, RoundCap = roundCap });
        }

        public void Clip(ArtPath p) { Ops.Add(new ArtOp { Kind = ArtOpKind.Clip, Path = p }); }
        public void EndClip() { Ops.Add(new ArtOp { Kind = ArtOpKind.EndClip }); }

        public void Image(QrImage img, double x, double y, double w, double h)
        {
            Ops.Add(new ArtOp { Kind = ArtOpKind.Image, Image = img, X = x, Y = y, W = w, H = h });
        }
    }

    // Writes pages to PDF 1.4. Coordinates are millimetres with a top-left origin; the flip to
    // PDF's bottom-left origin happens here, once.
    public static class ArtPdf
    {
        /// <summary>
        /// Points per millimetre, about 2.8346; a 210 mm width becomes 595.276 pt.
        /// </summary>
        const double Pt = 72.0 / 25.4;

        /// <summary>
        /// Rounds to three decimals and uses the invariant culture so the decimal separator is
        /// always '.'; 3.0 prints as "3" and 2.50 as "2.5".
        /// </summary>
        static string N(double v) { return Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture); }

        public static byte[] Write(IList<ArtPage> pages, string title)
        {
            // List index i holds object number i+1; slots 1 and 2 are reserved up front because
            // every page dictionary refers to "2 0 R" before the page tree exists.
            var objects = new List<byte[]>(); // 1-based on write
            var images = new Dictionary<QrImage, int>();
            objects.Add(null); // 1: catalog
            objects.Add(null); // 2: pages
            var pageRefs = new List<int>();

            foreach (var pg in pages)
            {
                var sb = new StringBuilder();
                // Wrapping the whole page in q/Q keeps any unbalanced state from leaking past the
                // page's content.
                sb.Append("q\n");
                // Reset for each page so a page's /Resources names only the images it draws, even
                // when the image object was created on an earlier page.
                var used = new HashSet<QrImage>();
                // Emit may append image objects here, so those get numbers before this page's
                // content stream.
                foreach (var op in pg.Ops) Emit(sb, op, pg.H, images, objects, used);
                sb.Append("Q\n");
                byte[] content = Zlib(Encoding.ASCII.GetBytes(sb.ToString()));
                int stream = Stream(objects, "/Filter /FlateDecode", content);

                var res = new StringBuilder("<< ");
                if (used.Count > 0)
                {
                    res.Append("/XObject << ");
                    foreach (var im in used) res.Append("/I").Append(images[im]).Append(' ').Append(images[im]).Append(" 0 R ");
                    res.Append(">> ");
                }
                res.Append(">>");
                // The page dictionary is added right after its content stream, so its object
                // number is objects.Count. Example: 100×150 mm gives a MediaBox of 283.465 by
                // 425.197 points.
                objects.Add(Encoding.ASCII.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(pg.W * Pt) + " " + N(pg.H * Pt) + "] /Resources " + res + " /Contents " + stream + " 0 R >>"));
                pageRefs.Add(objects.Count);
            }

            // Disables print scaling so printed cards keep their millimetre sizes.
            objects[0] = Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R /ViewerPreferences << /PrintScaling /None >> >>");
            var kids = new StringBuilder();
            foreach (int r in pageRefs) kids.Append(r).Append(" 0 R ");
            objects[1] = Encoding.ASCII.GetBytes("<< /Type /Pages /Count " + pageRefs.Count + " /Kids [" + kids + "] >>");
            objects.Add(Encoding.ASCII.GetBytes("<< /Title (" + Ascii(title) + ") /Producer (ValnoLix POS) >>"));
            int info = objects.Count;

            using (var ms = new MemoryStream())
            {
                // The second line is a comment of high bytes; W writes each char as a single
                // Latin-1 byte.
                W(ms, "%PDF-1.4\n%\xE2\xE3\xCF\xD3\n");
                var offs = new long[objects.Count];
                for (int i = 0; i < objects.Count; i++)
                {
                    // Byte offset of each "N 0 obj" line, which the xref table needs.
                    offs[i] = ms.Position;
                    W(ms, (i + 1) + " 0 obj\n");
                    ms.Write(objects[i], 0, objects[i].Length);
                    W(ms, "\nendobj\n");
                }
                long xref = ms.Position;
                // One entry per object plus entry 0, the free-list head with generation 65535;
                // each entry is a fixed 20 bytes, counting the trailing space and newline.
                W(ms, "xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long o in offs) W(ms, o.ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                // /Size counts entry 0; startxref gives the byte offset of the "xref" keyword.
                W(ms, "trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R /Info " + info + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return ms.ToArray();
            }
        }

        static string Ascii(string s)
        {
            var b = new StringBuilder();
            // Keeps only printable ASCII and drops parentheses and backslashes, so the title can
            // go into a literal string without escaping; null gives an empty title, and "Table
            // (5)" becomes "Table 5".
            foreach (char c in s ?? "") if (c >= 32 && c < 127 && c != '(' && c != ')' && c != '\\') b.Append(c);
            return b.ToString();
        }

        static void W(Stream s, string t)
        {
            byte[] b = Encoding.GetEncoding(28591).GetBytes(t);
            s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// /Length is the byte count of data as passed in, which is already compressed; returns the
        /// new object's number.
        /// </summary>
        static int Stream(List<byte[]> objects, string dict, byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                W(ms, "<< " + dict + " /Length " + data.Length + " >>\nstream\n");
                ms.Write(data, 0, data.Length);
                W(ms, "\nendstream");
                objects.Add(ms.ToArray());
            }
            return objects.Count;
        }

        static void Emit(StringBuilder sb, ArtOp op, double h, Dictionary<QrImage, int> images, List<byte[]> objects, HashSet<QrImage> used)
        {
            switch (op.Kind)
            {
                case ArtOpKind.Fill:
                    // Sets the nonstroking colour and fills with the nonzero winding rule.
                    Rgb(sb, op.Color, "rg");
                    PathOps(sb, op.Path, h);
                    sb.Append("f\n");
                    break;

                case ArtOpKind.Stroke:
                    // Width, cap, join and dash are set inside q/Q, so they reset before the next
                    // op.
                    sb.Append("q\n");
                    Rgb(sb, op.Color, "RG");
                    sb.Append(N(op.Width * Pt)).Append(" w\n");
                    // Sets both the line cap and the line join to round.
                    if (op.RoundCap) sb.Append("1 J 1 j\n");
                    if (op.Dash != null)
                    {
                        sb.Append('[');
                        foreach (double d in op.Dash) sb.Append(N(d * Pt)).Append(' ');
                        // A dash phase of 0 starts every stroke at the beginning of its pattern.
                        sb.Append("] 0 d\n");
                    }
                    PathOps(sb, op.Path, h);
                    sb.Append("S\nQ\n");
                    break;

                case ArtOpKind.Clip:
                    sb.Append("q\n");
                    PathOps(sb, op.Path, h);
                    // Intersects the clip with the path without painting it; the state pushed by
                    // this q is popped by the EndClip's Q.
                    sb.Append("W n\n");
                    break;

                case ArtOpKind.EndClip:
                    sb.Append("Q\n");
                    break;

                case ArtOpKind.Image:
                    {
                        int id;
                        if (!images.TryGetValue(op.Image, out id))
                        {
                            // Keyed by instance, so the same QrImage drawn on several pages is
                            // stored only once.
                            id = AddImage(objects, op.Image);
                            images[op.Image] = id;
                        }
                        used.Add(op.Image);
                        // The cm matrix scales the image's unit square to W by H points and moves
                        // it to the rectangle's bottom-left corner. Example: page h=297, Y=20,
                        // H=50 gives a bottom edge at 227 mm, which is 643.465 pt.
                        sb.Append("q ").Append(N(op.W * Pt)).Append(" 0 0 ").Append(N(op.H * Pt)).Append(' ')
                            .Append(N(op.X * Pt)).Append(' ').Append(N((h - op.Y - op.H) * Pt))
                            .Append(" cm /I").Append(id).Append(" Do Q\n");
                        break;
                    }
            }
        }

        static void Rgb(StringBuilder sb, string color, string op)
        {
            int r, g, b;
            ArtColor.Parse(color, out r, out g, out b);
            // Maps 0..255 to 0..1; "#ff8000" with op "rg" gives "1 0.502 0 rg".
            sb.Append(N(r / 255.0)).Append(' ').Append(N(g / 255.0)).Append(' ').Append(N(b / 255.0)).Append(' ').Append(op).Append('\n');
        }

        static void PathOps(StringBuilder sb, ArtPath p, double h)
        {
            int i = 0;
            // px and py track the current point, which the quadratic conversion needs as its
            // start.
            double px = 0, py = 0;
            foreach (byte c in p.Cmd)
            {
                switch (c)
                {
                    case 0:
                        px = p.Pt[i]; py = p.Pt[i + 1];
                        sb.Append(N(px * Pt)).Append(' ').Append(N((h - py) * Pt)).Append(" m\n");
                        i += 2;
                        break;
                    case 1:
                        px = p.Pt[i]; py = p.Pt[i + 1];
                        sb.Append(N(px * Pt)).Append(' ').Append(N((h - py) * Pt)).Append(" l\n");
                        i += 2;
                        break;
                    case 2:
                        {
                            // quadratic -> cubic
                            double qx = p.Pt[i], qy = p.Pt[i + 1], x = p.Pt[i + 2], y = p.Pt[i + 3];
                            // Each cubic control point lies 2/3 of the way from an endpoint to the
                            // quadratic control point. Example: start (0,0), control (3,3), end
                            // (6,0) gives (2,2) and (4,2).
                            Cubic(sb, px + (qx - px) * 2.0 / 3, py + (qy - py) * 2.0 / 3, x + (qx - x) * 2.0 / 3, y + (qy - y) * 2.0 / 3, x, y, h);
                            px = x; py = y;
                            i += 4;
                            break;
                        }
                    case 3:
                        Cubic(sb, p.Pt[i], p.Pt[i + 1], p.Pt[i + 2], p.Pt[i + 3], p.Pt[i + 4], p.Pt[i + 5], h);
                        px = p.Pt[i + 4]; py = p.Pt[i + 5];
                        i += 6;
                        break;
                    case 4:
                        sb.Append("h\n");
                        break;
                }
            }
        }

        static void Cubic(StringBuilder sb, double a, double b, double c, double d, double x, double y, double h)
        {
            // Converts each point to points and flips each y against the page height.
            sb.Append(N(a * Pt)).Append(' ').Append(N((h - b) * Pt)).Append(' ')
              .Append(N(c * Pt)).Append(' ').Append(N((h - d) * Pt)).Append(' ')
              .Append(N(x * Pt)).Append(' ').Append(N((h - y) * Pt)).Append(" c\n");
        }

        static int AddImage(List<byte[]> objects, QrImage img)
        {
            var rgb = new byte[img.W * img.H * 3];
            var alpha = new byte[img.W * img.H];
            for (int i = 0; i < img.W * img.H; i++)
            {
                rgb[i * 3] = img.Rgba[i * 4];
                rgb[i * 3 + 1] = img.Rgba[i * 4 + 1];
                rgb[i * 3 + 2] = img.Rgba[i * 4 + 2];
                alpha[i] = img.Rgba[i * 4 + 3];
            }
            // The alpha stream is added first so its object number is known for the colour image's
            // /SMask reference.
            int aref = Stream(objects, "/Type /XObject /Subtype /Image /Width " + img.W + " /Height " + img.H + " /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", Zlib(alpha));
            // Returns the colour image's object number, which Emit also uses in the resource name
            // "/I" plus that number.
            return Stream(objects, "/Type /XObject /Subtype /Image /Width " + img.W + " /Height " + img.H + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /SMask " + aref + " 0 R /Filter /FlateDecode", Zlib(rgb));
        }

        static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // DeflateStream writes raw deflate, but FlateDecode expects a zlib stream, so this
                // adds the two-byte zlib header here and the Adler-32 trailer below.
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                // leaveOpen keeps ms usable after the deflater is disposed, and disposing it
                // flushes the final block before the checksum is appended.
                using (var d = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    d.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                // Adler-32 over the uncompressed input. Example: bytes {1,2} give a=4 and b=6, so
                // the checksum is 0x00060004, written big-endian.
                foreach (byte v in data) { a = (a + v) % 65521; b = (b + a) % 65521; }
                uint adler = (b << 16) | a;
                ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16));
                ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }
    }

    public static class ArtColor
    {
        public static void Parse(string c, out int r, out int g, out int b)
        {
            // Null gives black; a "#" prefix is optional.
            c = (c ?? "#000000").TrimStart('#');
            // Expands shorthand such as "f80" to "ff8800".
            if (c.Length == 3) c = new string(new[] { c[0], c[0], c[1], c[1], c[2], c[2] });
            // Only the first six hex digits are read, so longer strings ignore any extra digits;
            // shorter or non-hex strings throw.
            r = int.Parse(c.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            g = int.Parse(c.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            b = int.Parse(c.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}
