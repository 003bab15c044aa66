/*
 * Lays table cards out on label sheets and renders them as pages. Pages walks the cards in chunks
 * of PerPage and places each card in its grid slot. It hands each card to QrDraw.Piece with a
 * bleed from BleedOf and adds cut lines to pages holding several cards; Pdf passes the result to
 * ArtPdf. Preview draws a single piece on its own small page. AlignmentPdf outlines the slots at
 * the same positions Pages uses, so print offsets can be checked, and its text goes through Say,
 * which shrinks lines that would overflow.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio.TableQr
{
    /// <summary>One table: its menu link (used verbatim in the QR) and the text around the code.</summary>
    public sealed class QrCard
    {
        /// <summary>
        /// Design defaults to noor, the first entry of Designs. Brand and Accent hold hex colour
        /// strings.
        /// </summary>
        public string Url = "", Shop = "", Headline = "", Table = ""; public bool ShowShop = true, ShowTable = true; public string Design = "noor"; public string Brand = "#0D2647", Accent = "#E2A63B";
        public QrImage Logo;
        public bool Ar;
    }

    public sealed class QrDesignInfo { public string Id, En, Ar; }

    /// <summary>Lays table QR pieces out on sheets and writes them as vector pages.</summary>
    public static class QrStudio
    {
        /// <summary>
        /// Also used as the stroke width of the cut lines in CutMarks.
        /// </summary>
        public const double LogoShare = 0.20;

        public static string DefaultHeadline(bool ar, bool egyptian)
        {
            // The egyptian flag picks a colloquial Arabic wording over the standard one.
            if (ar) return egyptian ? "امسح الكود وشوف المنيو" : "امسح الرمز لعرض القائمة";
            return "Scan for the menu";
        }

        /// <summary>Headless generation (one call): lay every page out and write the PDF.</summary>
        public static byte[] Pdf(QrSheet sheet, IList<QrCard> cards, double offsetX, double offsetY, bool ar)
        {
            return ArtPdf.Write(Pages(sheet, cards, offsetX, offsetY), "Table QR codes");
        }

        /// <summary>Lay the cards out, one piece per slot, as many pages as needed.</summary>
        public static List<ArtPage> Pages(QrSheet sheet, IList<QrCard> cards, double offsetX, double offsetY)
        {
            var pages = new List<ArtPage>();
            int per = sheet.PerPage;
            // Each page takes the next PerPage cards. The last page may be only partly filled, and
            // an empty card list yields no pages.
            for (int from = 0; from < cards.Count; from += per)
            {
                var p = new ArtPage(sheet.PageW, sheet.PageH);
                double bleed = BleedOf(sheet);
                for (int i = 0; i < per && from + i < cards.Count; i++)
                {
                    // Slots fill row by row from the top left; with 3 columns, card 4 goes to
                    // column 1, row 1. The offsets shift the whole grid together.
                    int c = i % sheet.Cols, r = i / sheet.Cols;
                    double x = sheet.Left + offsetX + c * sheet.PitchX;
                    double y = sheet.Top + offsetY + r * sheet.PitchY;
                    QrDraw.Piece(p, x, y, sheet.W, sheet.H, sheet.Shape, bleed, cards[from + i]);
                }
                // Cut lines are drawn only for card sheets that hold more than one card per page.
                if (sheet.Shape == QrShape.Card && per > 1) CutMarks(p, sheet, offsetX, offsetY);
                pages.Add(p);
            }
            return pages;
        }

        /// <summary>Colour overlap past the cut line: at most 1.5 mm, half the gap between labels and the page margin.</summary>
        private static double BleedOf(QrSheet s)
        {
            if (s.Shape == QrShape.Card) return 0;
            // Cards get no bleed. A single column or row gives a gap of 99, so that axis never
            // limits the result. For a4-round-65 the gaps are 2 and 3 and the margin is 7.75, so
            // the bleed is min(1.5, 1, 7.75) = 1. A negative gap or margin is clamped to 0.
            double gapX = s.Cols > 1 ? s.PitchX - s.W : 99, gapY = s.Rows > 1 ? s.PitchY - s.H : 99;
            double margin = Math.Min(s.Left, s.Top);
            return Math.Max(0, Math.Min(1.5, Math.Min(Math.Min(gapX, gapY) / 2, margin)));
        }

        private static void CutMarks(ArtPage p, QrSheet s, double ox, double oy)
        {
            // dashed light grey cut lines between the cards
            var path = new ArtPath();
            // Lines run across the full page at each inner column and row boundary. For a4-2-a5
            // that gives one vertical line at x = 0.5 + 148 = 148.5.
            for (int c = 1; c < s.Cols; c++) { double x = s.Left + ox + c * s.PitchX; path.M(x, 0).L(x, s.PageH); }
            for (int r = 1; r < s.Rows; r++) { double y = s.Top + oy + r * s.PitchY; path.M(0, y).L(s.PageW, y); }
            p.Stroke(path, "#9AA5B4", LogoShare, new double[] { 1.5, 1.5 });
        }

        /// <summary>Preview: one piece on a small white ground.</summary>
        public static ArtPage Preview(QrSheet sheet, QrCard card)
        {
            // Labels are drawn inside a 3 mm white margin, cards are drawn edge to edge, and no
            // bleed is applied here.
            double pad = sheet.Shape == QrShape.Card ? 0 : 3;
            var p = new ArtPage(sheet.W + 2 * pad, sheet.H + 2 * pad);
            p.Fill(new ArtPath().Rect(0, 0, p.W, p.H), "#ffffff");
            QrDraw.Piece(p, pad, pad, sheet.W, sheet.H, sheet.Shape, 0, card);
            // Round labels get a thin grey circle along the cut line.
            if (sheet.Shape == QrShape.Round)
                p.Stroke(new ArtPath().Circle(pad + sheet.W / 2, pad + sheet.H / 2, sheet.W / 2), "#C9CED6", 0.15);
            return p;
        }

        /// <summary>Alignment page: every slot outlined with a centre cross, plus a 50 mm ruler.</summary>
        public static byte[] AlignmentPdf(QrSheet sheet, double offsetX, double offsetY, bool ar)
        {
            var p = new ArtPage(sheet.PageW, sheet.PageH);
            // Slot positions use the same formula and offsets as Pages, so outlines that match the
            // labels here match the real print.
            for (int i = 0; i < sheet.PerPage; i++)
            {
                int c = i % sheet.Cols, r = i / sheet.Cols;
                double x = sheet.Left + offsetX + c * sheet.PitchX;
                double y = sheet.Top + offsetY + r * sheet.PitchY;
                var path = new ArtPath();
                if (sheet.Shape == QrShape.Round)
                    path.Circle(x + sheet.W / 2, y + sheet.H / 2, sheet.W / 2);
                else
                    path.Rect(x, y, sheet.W, sheet.H);
                p.Stroke(path, "#000000", 0.20);
                var cross = new ArtPath().M(x + sheet.W / 2 - 4, y + sheet.H / 2).L(x + sheet.W / 2 + 4, y + sheet.H / 2)
                                         .M(x + sheet.W / 2, y + sheet.H / 2 - 4).L(x + sheet.W / 2, y + sheet.H / 2 + 4);
                p.Stroke(cross, "#000000", 0.20);
            }
            // ruler: 50 mm with a tick every 10 mm
            double rx = 15, ry = sheet.PageH - 7;
            var rule = new ArtPath().M(rx, ry).L(rx + 50, ry);
            // Six ticks, at 0, 10, 20, 30, 40 and 50 mm from rx.
            for (int t = 0; t <= 5; t++) rule.M(rx + t * 10, ry - 1.5).L(rx + t * 10, ry + 1.5);
            p.Stroke(rule, "#000000", 0.25);
            bool egyptian = BrandPack.IsSolsaTec;
            string title = ar ? (egyptian ? "صفحة ضبط — اطبع بحجم 100% (الحجم الفعلي) على ورق عادي" : "صفحة الضبط — اطبع بحجم 100% (الحجم الفعلي) على ورق عادي")
                              : "Alignment page — print at 100% (Actual size) on plain paper";
            string hint = ar ? (egyptian ? "حط الورقة فوق شيت الليبل قدام النور. الخطوط لازم تقع على الليبل بالظبط. لو فيه فرق، عدّل الإزاحة (مم)."
                                         : "ضع الورقة فوق ورقة الملصقات أمام الضوء. يجب أن تنطبق الخطوط على الملصقات. إن وُجد فرق فعدّل الإزاحة (مم).")
                             : "Hold it over the label sheet against the light. Outlines must sit on the labels. If not, set the offset (mm).";
            string ruler = ar ? (egyptian ? "المسطرة دي لازم تطلع 50 مم بالظبط" : "يجب أن تقيس هذه المسطرة 50 مم تمامًا") : "This ruler must measure exactly 50 mm";
            Say(p, title, sheet.PageW / 2, 8, 3.6, true, ar);
            Say(p, hint, sheet.PageW / 2, 13, 3.0, false, ar);
            // The sheet id is printed in front of the ruler note, centred 22 mm right of the page
            // centre.
            Say(p, sheet.Id + "   " + ruler, sheet.PageW / 2 + 22, sheet.PageH - 8, 2.8, false, ar);
            return ArtPdf.Write(new List<ArtPage> { p }, "Alignment test");
        }

        private static void Say(ArtPage p, string text, double cx, double y, double size, bool bold, bool ar)
        {
            double w = QrFont.Width(text, size, bold, ar);
            double sc = w > p.W - 16 ? (p.W - 16) / w : 1;
            p.Fill(QrFont.Line(text, cx - w * sc / 2, y, size * sc, bold, ar), "#000000");
        }

        public static readonly QrDesignInfo[] Designs = new[]
        {
            new QrDesignInfo { Id = "noor",      En = "Noor — brand colours, gold ring",   Ar = "نور — ألوان العلامة وحلقة ذهبية" },
            new QrDesignInfo { Id = "mashrabiya", En = "Mashrabiya — star lattice",        Ar = "مشربية — نقشة نجوم" },
            new QrDesignInfo { Id = "qahwa",     En = "Qahwa — café, coffee beans",        Ar = "قهوة — بن وفنجان" },
            new QrDesignInfo { Id = "sufra",     En = "Sufra — restaurant, fork and spoon",Ar = "سفرة — شوكة وملعقة" },
            new QrDesignInfo { Id = "chalk",     En = "Chalk — blackboard",                Ar = "طباشير — سبورة" },
            new QrDesignInfo { Id = "fresh",     En = "Fresh — leaves and citrus",         Ar = "فريش — أوراق وليمون" },
            new QrDesignInfo { Id = "clean",     En = "Clean — saves ink",                 Ar = "بسيط — يوفر الحبر" }
        };
    }
}
