/*
 * Checks the QR pipeline end to end. A receipt's review link becomes module rows and then packed
 * printer dots, table cards are laid out as PDF, SVG and PNG, and the raw encoder is tried at
 * every version from 1 to 15 at all three levels. CheckStructure reads any module matrix through a
 * lookup delegate, so the same check serves string rows and QrCode indexers. Bch recomputes the
 * check bits that CheckStructure compares against. DataFile finds fixture files by walking up from
 * the test output folder. The tests keep no shared state.
 */
using System.IO.Compression;
using System.Text;
using SolsaTec.Hardware;
using Xunit;
using ZalteRio;
using ZalteRio.TableQr;

namespace SolsaTec.Tests
{
    public class QrTests
    {
        // Structural check of a module matrix ([y, x], no quiet zone): square of a QR size,
        // three finders, timing rows, both format copies equal with a valid BCH code naming the
        // level (L 01, M 00, H 10), and from version 7 a valid version block. Returns the version.
        static int CheckStructure(Func<int, int, bool> dark, int size, int levelBits)
        {
            // QR sizes are 17 + 4 × version, so 29 passes as version 3, while 30 fails here before
            // any module is read.
            Assert.Equal(0, (size - 17) % 4);
            int version = (size - 17) / 4;
            foreach (var (fx, fy) in new[] { (0, 0), (size - 7, 0), (0, size - 7) })
                for (int dy = 0; dy < 7; dy++)
                    for (int dx = 0; dx < 7; dx++)
                    {
                        // This is the Chebyshev distance from the finder centre. Rings 0 and 1
                        // form the dark 3×3 core, ring 2 is the light band and ring 3 the dark
                        // border, so a module is dark exactly when d is not 2.
                        int d = Math.Max(Math.Abs(dx - 3), Math.Abs(dy - 3));
                        Assert.Equal(d != 2, dark(fx + dx, fy + dy));
                    }
            // Timing row 6 and column 6 alternate, dark on even indexes, over the stretch between
            // the separators.
            for (int i = 8; i < size - 8; i++) { Assert.Equal(i % 2 == 0, dark(i, 6)); Assert.Equal(i % 2 == 0, dark(6, i)); }

            int a = 0, b = 0;
            // The first format copy is read low bit first: column 8 at rows 0–5, then (8,7), (8,8)
            // and (7,8), stepping over the timing modules at row and column 6, then row 8 from x =
            // 5 back to 0 for bits 9–14.
            for (int i = 0; i <= 5; i++) a |= (dark(8, i) ? 1 : 0) << i;
            a |= (dark(8, 7) ? 1 : 0) << 6 | (dark(8, 8) ? 1 : 0) << 7 | (dark(7, 8) ? 1 : 0) << 8;
            for (int i = 9; i < 15; i++) a |= (dark(14 - i, 8) ? 1 : 0) << i;
            // The second copy is split between the other two finders: bits 0–7 run along row 8
            // from the right edge inward, and bits 8–14 run down column 8 from size − 7 to the
            // bottom edge.
            for (int i = 0; i < 8; i++) b |= (dark(size - 1 - i, 8) ? 1 : 0) << i;
            for (int i = 8; i < 15; i++) b |= (dark(8, size - 15 + i) ? 1 : 0) << i;
            Assert.Equal(a, b);
            // Removing the fixed XOR mask leaves five data bits above ten check bits. The top two
            // of those five are the error-correction level.
            int data = (a ^ 0x5412) >> 10;
            Assert.Equal(levelBits, data >> 3);
            // The whole unmasked word must equal the data bits followed by the ten check bits that
            // Bch recomputes with the degree-10 generator.
            Assert.Equal(a ^ 0x5412, data << 10 | Bch(data, 10, 0x537));

            if (version >= 7)
            {
                int v = 0, w = 0;
                for (int i = 0; i < 18; i++)
                {
                    // Bit i of the 18-bit version block sits at column size − 11 + i % 3, row i /
                    // 3, beside the top-right finder. The variable w reads the transposed copy
                    // beside the bottom-left finder.
                    v |= (dark(size - 11 + i % 3, i / 3) ? 1 : 0) << i;
                    w |= (dark(i / 3, size - 11 + i % 3) ? 1 : 0) << i;
                }
                Assert.Equal(v, w);
                // Six version bits sit above twelve check bits; for example, version 7 gives 7 <<
                // 12 plus its remainder.
                Assert.Equal(version << 12 | Bch(version, 12, 0x1F25), v);
            }
            return version;
        }

        /// <summary>
        /// Returns the remainder of value × x^degree over GF(2). Each of the degree steps shifts
        /// left and XORs in poly when bit degree − 1 was set, which clears the bit that moved to
        /// position degree. This needs value below 2^degree and poly carrying bit degree, so the
        /// multiplier stays 0 or 1 and the result stays under 2^degree.
        /// </summary>
        static int Bch(int value, int degree, int poly)
        {
            int rem = value;
            for (int i = 0; i < degree; i++) rem = (rem << 1) ^ ((rem >> (degree - 1)) * poly);
            return rem;
        }

        static string DataFile(string name)
        {
            // Climbs from the test output folder until an ancestor holds tests/data/qr, so
            // fixtures resolve however deeply the build output is nested.
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "tests", "data", "qr"))) dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, "tests", "data", "qr", name);
        }

        [Fact]
        public void ReceiptQrRowsBecomePrinterBits()
        {
            var sale = new Sale { Number = "A-1042", Time = new DateTime(2026, 12, 14, 9, 30, 0), Paid = 50m };
            sale.Lines.Add(new SaleLine { Name = "Latte", Qty = 2, Price = 25m });
            var options = new ReceiptOptions { Arabic = false, Review = ReviewLink.ForReceipt("g.page/r/CafeNoor-review", false) };
            // The model goes through JSON text and back, so the asserts read the receipt as a JSON
            // consumer would: objects as dictionaries and arrays as List<object>.
            var json = (Dictionary<string, object>)JsonText.Parse(ReceiptModel.Build(sale, null, options).ToJsonString());
            var review = (Dictionary<string, object>)((Dictionary<string, object>)json["footer"])["review"];
            Assert.Equal("https://g.page/r/CafeNoor-review", review["link"]);
            string[] rows = ((List<object>)review["qr"]).Select(r => (string)r).ToArray();
            // Every row string is as long as the row count, so the matrix is square before
            // CheckStructure reads it as [y][x] with level bits 0, which is M.
            Assert.All(rows, r => Assert.Equal(rows.Length, r.Length));
            // 32 bytes at level M need version 3 (29 modules).
            Assert.Equal(3, CheckStructure((x, y) => rows[y][x] == '1', rows.Length, 0));

            var qr = new ReceiptQr { Rows = rows };
            // ModuleDots picks the dots per module from the row count and 48; Bits rasterises at
            // that scale and returns the bitmap side through side.
            int mod = ReceiptQr.ModuleDots(rows.Length, 48), side;
            byte[] bits = qr.Bits(mod, out side);
            // Bits adds a four-module quiet zone on each side, so side = (n + 8) × mod dots.
            Assert.Equal((rows.Length + 8) * mod, side);
            // Rows are packed into whole bytes with the most significant bit leftmost; a side of
            // 100 dots takes 13 bytes per row.
            int stride = (side + 7) / 8;
            Func<int, int, bool> dot = (x, y) => (bits[y * stride + (x >> 3)] & (0x80 >> (x & 7))) != 0;
            // Each module is sampled at its centre dot, shifted by the four-module margin, so it
            // is read away from its edges.
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows.Length; x++)
                    Assert.Equal(rows[y][x] == '1', dot((x + 4) * mod + mod / 2, (y + 4) * mod + mod / 2));
            // The dot at (mod, mod) lies inside the top-left margin and must be blank.
            Assert.False(dot(mod, mod));

            // A long review link (version 11, 16-bit length) gives the rows zbarimg read back once.
            string[] fixture = File.ReadAllLines(DataFile("review-link-m.txt"));
            // The fixture's first line is the text to encode; the remaining lines are the expected
            // rows, compared in order.
            Assert.Equal(fixture.Skip(1), ReceiptModel.QrRows(fixture[0]).Cast<string>());
            // A text no QR version here can hold gives no rows, not a failed receipt.
            Assert.Empty(ReceiptModel.QrRows(new string('x', 500)));
        }

        static QrImage Logo()
        {
            // The image is 4 × 3 pixels at four bytes each, 48 bytes in all, written R, G, B, A
            // with full alpha.
            var px = new byte[4 * 3 * 4];
            for (int i = 0; i < px.Length; i += 4) { px[i] = 200; px[i + 1] = 30; px[i + 2] = 40; px[i + 3] = 255; }
            return new QrImage(4, 3, px);
        }

        /// <summary>
        /// The first card is plain Latin text at the default level. The second is Arabic with a
        /// design and the logo, so it exercises the right-to-left and level-H paths.
        /// </summary>
        static QrCard[] Cards() => new[]
        {
            new QrCard { Url = "https://app.vendor.example/menu/cafe-noor/t/12", Shop = "Café Noor", Headline = QrStudio.DefaultHeadline(false, false), Table = "Table 12" },
            new QrCard { Url = "https://app.vendor.example/menu/cafe-noor/t/7", Shop = "مقهى النور", Headline = QrStudio.DefaultHeadline(true, true),
                         Table = "الطاولة الكبيرة بجانب النافذة", Design = "qahwa", Ar = true, Logo = Logo() },
        };

        // The modules are the one black fill; their row height is one cell of plate / (n + 8).
        static int Modules(ArtPage page, double plate)
        {
            // Single throws unless there is exactly one black fill. Rounding absorbs floating
            // error: a plate of 100 over 37 cells gives a cell of about 2.7027, and 100 over that
            // rounds back to 37, which means 29 modules.
            var path = page.Ops.Single(o => o.Kind == ArtOpKind.Fill && o.Color == "#000000").Path;
            return (int)Math.Round(plate / (path.Pt[5] - path.Pt[1])) - 8;
        }

        [Fact]
        public void TableQrSheetsWriteAsPdf()
        {
            var cards = Cards();
            foreach (var sheet in QrSheets.All)
            {
                // Latin1 maps each byte to one char, so the binary PDF can be searched as text.
                string pdf = Encoding.Latin1.GetString(QrStudio.Pdf(sheet, cards, 0.5, -0.5, false));
                Assert.StartsWith("%PDF-1.4", pdf);
                // The page count is the ceiling of cards over PerPage; for example, 2 cards at 4
                // per sheet give (2 + 3) / 4 = 1. The trailing space keeps /Count 1 from matching
                // /Count 10.
                Assert.Contains("/Count " + (cards.Length + sheet.PerPage - 1) / sheet.PerPage + " ", pdf);
                Assert.StartsWith("%PDF-1.4", Encoding.Latin1.GetString(QrStudio.AlignmentPdf(sheet, 0, 0, true)));
            }
            // Every glyph on the cards must exist in the embedded font: both Arabic headlines, the
            // long Arabic table label, an accented letter and a dash.
            Assert.True(QrFont.CanPrint(QrStudio.DefaultHeadline(true, true) + QrStudio.DefaultHeadline(true, false) + cards[1].Table + "Café —"));

            // Without a logo the code is level M; with one it is level H, a larger version here.
            var card = QrSheets.ById("a5-card");
            // The plate is 0.64 of the card width, and the module count read back from the drawing
            // must equal the encoder's size for the same URL.
            Assert.Equal(QrEncoder.Encode(cards[0].Url).GetLength(0), Modules(QrStudio.Preview(card, cards[0]), card.W * 0.64));
            Assert.Equal(QrEncoder.Encode(cards[1].Url, QrLevel.H).GetLength(0), Modules(QrStudio.Preview(card, cards[1]), card.W * 0.64));
            // This shows the two levels give different sizes for this URL, so the previous assert
            // really tells M from H.
            Assert.NotEqual(QrEncoder.Encode(cards[1].Url).GetLength(0), QrEncoder.Encode(cards[1].Url, QrLevel.H).GetLength(0));
        }

        [Fact]
        public void TableQrDesignWritesAsSvgAndPng()
        {
            var cards = Cards();
            foreach (var sheet in new[] { QrSheets.ById("a4-round-50"), QrSheets.ById("a4-square-60") })
            {
                // Both sheets draw the Arabic card with its logo; a card with no shop name must
                // still produce a closed document.
                string svg = ArtSvg.Write(QrStudio.Preview(sheet, cards[1]));
                Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + (sheet.W + 6) + " ", svg);
                Assert.Contains("<clipPath id=\"c1\">", svg);
                Assert.Contains("href=\"data:image/png;base64,", svg);
                Assert.EndsWith("</svg>", svg);
                // Equal split counts mean there are as many "<g " openings as "</g>" closings.
                Assert.Equal(svg.Split("<g ").Length, svg.Split("</g>").Length);
                // A piece with no shop name set is drawn with its headline alone.
                Assert.EndsWith("</svg>", ArtSvg.Write(QrStudio.Preview(sheet, new QrCard { Url = cards[0].Url, Shop = null })));
            }

            var logo = Logo();
            byte[] png = ArtPng.Encode(logo);
            // Expects the PNG signature, then an IHDR chunk of length 13 with width 4, height 3,
            // bit depth 8 and colour type 6 (RGBA).
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 4, 0, 0, 0, 3, 8, 6 }, png.Take(26).ToArray());
            // IHDR ends at byte 33 (8 signature + 4 length + 4 type + 13 data + 4 CRC). The next
            // chunk's big-endian length therefore sits at bytes 33–36 and its data starts at 41.
            // The test takes that chunk as the image data.
            int len = png[33] << 24 | png[34] << 16 | png[35] << 8 | png[36];
            using var raw = new MemoryStream();
            using (var z = new ZLibStream(new MemoryStream(png, 41, len), CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] rows = raw.ToArray();
            // Each of the 3 rows is a filter byte plus 4 pixels × 4 bytes, so the total is 3 × 17
            // = 51.
            Assert.Equal(3 * (4 * 4 + 1), rows.Length);
            for (int y = 0; y < 3; y++)
            {
                // Filter 0 stores a row unchanged, so its 16 bytes must equal the logo's RGBA row.
                Assert.Equal(0, rows[y * 17]);
                Assert.Equal(logo.Rgba.Skip(y * 16).Take(16), rows.Skip(y * 17 + 1).Take(16));
            }
        }

        [Fact]
        public void QrCodeEncodesEachLengthClassAndRefusesTooLong()
        {
            // Level indexes 0, 1 and 2 map to format level bits 1, 0 and 2, that is L, M and H.
            for (int level = 0; level < 3; level++)
            {
                // Versions 1 to 15 span both byte-mode count sizes: 8 bits up to version 9 and 16
                // bits from version 10.
                for (int version = 1; version <= 15; version++)
                {
                    int cap = QrCode.Capacity(version, level);
                    // A text of exactly the capacity must land on that version, and one byte more
                    // must land on the next.
                    QrCode q = QrCode.Encode(new string('a', cap), level);
                    Assert.Equal(version, q.Version);
                    Assert.Equal(version, CheckStructure((x, y) => q[x, y], q.Size, new[] { 1, 0, 2 }[level]));
                    if (version < 15) Assert.Equal(version + 1, QrCode.Encode(new string('a', cap + 1), level).Version);
                    string svg = q.Svg();
                    // The view box adds a four-module margin on each side.
                    Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + (q.Size + 8) + " " + (q.Size + 8) + "\"", svg);
                    int dark = 0;
                    for (int y = 0; y < q.Size; y++) for (int x = 0; x < q.Size; x++) if (q[x, y]) dark++;
                    // The SVG draws each dark module as its own subpath, one M per module.
                    Assert.Equal(dark, svg.Split('M').Length - 1);
                }
                // Capacity is in UTF-8 bytes: one Arabic letter takes two.
                Assert.Null(QrCode.Encode(new string('a', QrCode.Capacity(15, level) + 1), level));
                // cap/2 + 1 two-byte letters come to at least cap + 1 bytes, whether cap is odd or
                // even.
                Assert.Null(QrCode.Encode(new string('ب', QrCode.Capacity(15, level) / 2 + 1), level));
            }
            // A review link at its longest (400 characters, plus https://) still fits at level M.
            Assert.Equal(77, QrEncoder.Encode("https://" + new string('r', ReviewLink.MaxLength)).GetLength(0));
            // Past level-H capacity, QrEncoder throws where QrCode.Encode returns null.
            Assert.Throws<ArgumentException>(() => QrEncoder.Encode(new string('a', QrCode.Capacity(15, 2) + 1), QrLevel.H));
        }
    }
}
