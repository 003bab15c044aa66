/*
 * Defines the label and card sheet layouts in millimetres. QrSheet holds a page size, a piece
 * size, a grid origin, a pitch and a grid shape; All lists the available layouts and ById picks
 * one of them. Generic builds grids centred on the page, while the other entries set their origin
 * and pitch directly.
 */
using System.Collections.Generic;

namespace ZalteRio.TableQr
{
    public sealed class QrSheet
    {
        public string Id, NameEn, NameAr, Source;
        public double PageW, PageH, W, H, Left, Top, PitchX, PitchY;
        public int Cols, Rows;
        public QrShape Shape;
        public bool Named;
        /// <summary>
        /// Pieces per page, for example 3 × 4 = 12. The layout code fills pages in chunks of this
        /// size.
        /// </summary>
        public int PerPage { get { return Cols * Rows; } }
    }

    /// <summary>
    /// Sheet layouts. The generic layouts share one algorithm: given widths and pitches, the grid
    /// is centred on the page.
    /// </summary>
    public static class QrSheets
    {
        /// <summary>
        /// Millimetres per inch, used to convert the inch-based sizes.
        /// </summary>
        private const double In = 25.4;
        private const double A4W = 210, A4H = 297, LetterW = 215.9, LetterH = 279.4;

        private static QrSheet Generic(string id, string en, string ar, QrShape shape, double w, double h,
                                       int cols, int rows, double pitchX, double pitchY, double pageW = A4W, double pageH = A4H)
        {
            // The grid extent is one piece plus one pitch for each further column or row, and the
            // leftover page space is split evenly. For a4-round-40: 40 + 3 × 48 = 184, so Left =
            // (210 − 184) / 2 = 13; and 40 + 5 × 46 = 270, so Top = 13.5.
            double gw = w + (cols - 1) * pitchX, gh = h + (rows - 1) * pitchY;
            return new QrSheet
            {
                Id = id, NameEn = en, NameAr = ar, Shape = shape,
                PageW = pageW, PageH = pageH, W = w, H = h, Cols = cols, Rows = rows,
                Left = (pageW - gw) / 2, Top = (pageH - gh) / 2, PitchX = pitchX, PitchY = pitchY,
                Source = "generic layout: run the alignment test"
            };
        }

        public static QrSheet ById(string id)
        {
            // An unknown or null id falls back to the first layout instead of failing.
            foreach (var s in All) if (s.Id == id) return s;
            return All[0];
        }

        /// <summary>
        /// The first entry doubles as the ById fallback. The two-card entry uses a landscape page
        /// (297 × 210), and both multi-card entries fill 296 of 297 mm, so a 0.5 mm origin on that
        /// axis centres them.
        /// </summary>
        public static readonly List<QrSheet> All = new List<QrSheet>
        {
            new QrSheet
            {
                // Inch sizes are converted to millimetres here: the 2 in piece is 50.8 and the
                // 2.625 in column pitch is 66.675.
                Id = "avery-22877", NameEn = "Avery 22877 / 22807 — 2 in round, 12 per Letter sheet",
                NameAr = "Avery 22877 / 22807 — دائري 2 بوصة، 12 في ورقة Letter", Shape = QrShape.Round,
                PageW = LetterW, PageH = LetterH, W = 2 * In, H = 2 * In, Cols = 3, Rows = 4,
                Left = 0.625 * In, Top = 0.625 * In, PitchX = 2.625 * In,
                PitchY = 65.616582,
                Named = true, Source = "Avery template pages + makemystickers.app/avery-22807"
            },
            Generic("a4-round-40", "A4 — 40 mm round, 24 per sheet", "A4 — دائري 40 مم، 24 في الورقة", QrShape.Round, 40, 40, 4, 6, 48, 46),
            Generic("a4-round-50", "A4 — 50 mm round, 12 per sheet", "A4 — دائري 50 مم، 12 في الورقة", QrShape.Round, 50, 50, 3, 4, 62, 66),
            Generic("a4-round-60", "A4 — 60 mm round, 12 per sheet", "A4 — دائري 60 مم، 12 في الورقة", QrShape.Round, 60, 60, 3, 4, 65, 70),
            Generic("a4-round-65", "A4 — 63.5 mm round, 12 per sheet", "A4 — دائري 63.5 مم، 12 في الورقة", QrShape.Round, 63.5, 63.5, 3, 4, 65.5, 66.5),
            Generic("a4-square-50", "A4 — 50 mm square, 15 per sheet", "A4 — مربع 50 مم، 15 في الورقة", QrShape.Square, 50, 50, 3, 5, 62, 53),
            Generic("a4-square-60", "A4 — 60 mm square, 12 per sheet", "A4 — مربع 60 مم، 12 في الورقة", QrShape.Square, 60, 60, 3, 4, 65, 66),
            Generic("a4-square-70", "A4 — 70 mm square, 6 per sheet", "A4 — مربع 70 مم، 6 في الورقة", QrShape.Square, 70, 70, 2, 3, 85, 90),
            Generic("letter-square-50", "Letter — 2 in square, 12 per sheet", "Letter — مربع 2 بوصة، 12 في الورقة", QrShape.Square, 2 * In, 2 * In, 3, 4, 66.675, 65.617, LetterW, LetterH),
            new QrSheet { Id = "a5-card", NameEn = "A5 card for an acrylic stand (one per page)", NameAr = "A5 لحامل أكريليك (واحد في الصفحة)", Shape = QrShape.Card,
                PageW = 148, PageH = 210, W = 148, H = 210, Cols = 1, Rows = 1, Left = 0, Top = 0, PitchX = 148, PitchY = 210, Named = true, Source = "ISO 216" },
            new QrSheet { Id = "a4-2-a5", NameEn = "2 × A5 cards on A4 (cut in half)", NameAr = "A5 × 2 على ورقة A4 (القص إلى نصفين)", Shape = QrShape.Card,
                PageW = A4H, PageH = A4W, W = 148, H = 210, Cols = 2, Rows = 1, Left = 0.5, Top = 0, PitchX = 148, PitchY = 210, Named = true, Source = "ISO 216" },
            new QrSheet { Id = "a4-4-a6", NameEn = "4 × A6 cards on A4 (cut in four)", NameAr = "A6 × 4 على ورقة A4", Shape = QrShape.Card,
                PageW = A4W, PageH = A4H, W = 105, H = 148, Cols = 2, Rows = 2, Left = 0, Top = 0.5, PitchX = 105, PitchY = 148, Named = true, Source = "ISO 216" }
        };
    }
}
