/*
 * Draws one table QR piece onto an art page: Piece clips to the chosen shape, paints the design's
 * background and hands a Card to the poster layout and every other shape to the compact chip
 * layout. Both layouts draw their decoration first, then headings and the table-name pill, and the
 * code last, so later fills sit on top of earlier ones. Colours come from LookOf, which mixes
 * fixed palettes with the card's own brand and accent. Text is fitted by shrinking its size to a
 * width limit, and the code is drawn module by module with a cleared centre when the card has a
 * logo.
 */
using System; using System.Collections.Generic; using System.Globalization;
namespace ZalteRio.TableQr {
 // Table QR print pieces: one look per design, a decoration along the shape,
 // a heading and a code plate sized to that shape.
 internal static class QrDraw {
  /// <summary>
  /// Background, heading text, table pill and pill text colours for one design.
  /// </summary>
  private sealed class Look { public string Bg, Text, Pill, PillText; }

  // quiet zone around the code, in modules
  private const int EdgeSpace = 4;

  /// <summary>
  /// Named designs use fixed palettes, except that mashrabiya takes its heading colour from the
  /// card's brand; any other design name falls back to the brand as background, the accent as pill
  /// and the brand again as pill text, so pill text repeats the background colour.
  /// </summary>
  private static Look LookOf(QrCard c) {
   switch (c.Design) {
    case "mashrabiya": return new Look { Bg = "#F6ECD8", Text = c.Brand, Pill = "#A5412C", PillText = "#FFFFFF" };
    case "qahwa": return new Look { Bg = "#EEDDC2", Text = "#3E2618", Pill = "#3E2618", PillText = "#FBF3E4" };
    case "sufra": return new Look { Bg = "#FFFFFF", Text = "#24513D", Pill = "#2F6B4F", PillText = "#FFFFFF" };
    // blackboard
    case "chalk": return new Look { Bg = "#22282B", Text = "#F4F1E8", Pill = "#F4F1E8", PillText = "#22282B" };
    case "fresh": return new Look { Bg = "#FBFBEF", Text = "#1E5B3A", Pill = "#EE8A1D", PillText = "#FFFFFF" };
    case "clean": return new Look { Bg = "#FFFFFF", Text = "#111111", Pill = "#111111", PillText = "#FFFFFF" };
    default: return new Look { Bg = c.Brand, Text = "#FFFFFF", Pill = c.Accent, PillText = c.Brand };
   }
  }

  public static void Piece(ArtPage p, double x, double y, double w, double h,
   QrShape shape, double bleed, QrCard c) {
   Look look = LookOf(c);
   ArtPath clip = new ArtPath();
   // A round clip takes its diameter from w alone and ignores h; bleed grows either clip outward
   // on every side.
   if (shape == QrShape.Round) clip.Circle(x + w / 2, y + h / 2, w / 2 + bleed);
   else clip.Rect(x - bleed, y - bleed, w + 2 * bleed, h + 2 * bleed);
   p.Clip(clip);
   // The background rectangle is one unit larger than the clip on every side, so the clip edge,
   // not the fill edge, sets the visible border.
   p.Fill(new ArtPath().Rect(x - bleed - 1, y - bleed - 1, w + 2 * bleed + 2, h + 2 * bleed + 2), look.Bg);
   if (shape == QrShape.Card) Poster(p, x, y, w, h, c, look);
   else Compact(p, x, y, w, h, shape, c, look);
   // EndClip pairs with the Clip above, so everything Poster or Compact draws is confined to the
   // shape.
   p.EndClip();
  }

  // Stars and rings belong to the chip; a poster holds the plate.
  private static void Compact(ArtPage p, double x, double y, double w, double h,
   QrShape shape, QrCard c, Look look) {
   // d is the smaller side, so decoration and plate scale with the largest square centred in the
   // piece.
   double d = Math.Min(w, h), cx = x + w / 2, cy = y + h / 2;
   CompactDecor(p, cx, cy, d, shape, c, look);

   // The plate and the headings are laid out from the shape's actual width at
   // each height, so no text runs off a round chip.
   double plateSide = d * (shape == QrShape.Round ? 0.54 : 0.6);
   // The plate sits slightly above centre: with d = 100 on a round chip, plateSide is 54, plateTop
   // is cy − 30 and plateBottom is cy + 24.
   double plateMid = cy - d * 0.03;
   double plateTop = plateMid - plateSide / 2;
   double plateBottom = plateMid + plateSide / 2;
   // half gives the usable width at height yy: a fixed 0.86d on a square, otherwise the chord of a
   // circle of radius 0.455d, 2·√(R² − dy²). With d = 100 the chord is 91 at the centre and about
   // 68.4 at 30 units away; beyond the circle it is 0, and Text then draws nothing.
   Func<double, double> half = yy => shape == QrShape.Square ? d * 0.86
    : 2 * Math.Sqrt(Math.Max(0, Sq(d * 0.455) - Sq(yy - cy)));
   // With d = 100 this band is 16 units on a round chip (plateTop cy − 30 minus cy − 46) and 13 on
   // a square one.
   double band = plateTop - (cy - d * 0.46);       // headroom left above the plate

   // ShowShop gates only the shop line; when both lines exist the shop name is bold above a
   // smaller headline, and a lone line gets a larger share of the band.
   string shopLine = c.ShowShop ? c.Shop ?? "" : "";
   string tableLine = c.Headline ?? "";
   if (shopLine.Length > 0 && tableLine.Length > 0) {
    Text(p, shopLine, cx, plateTop - band * 0.5, band * 0.4, true, c.Ar, look.Text, half(plateTop - band * 0.75));
    Text(p, tableLine, cx, plateTop - band * 0.09, band * 0.26, false, c.Ar, look.Text, half(plateTop - band * 0.3));
   } else if (shopLine.Length + tableLine.Length > 0) {
    string line = shopLine.Length > 0 ? shopLine : tableLine;
    Text(p, line, cx, plateTop - band * 0.2, band * 0.48, shopLine.Length > 0, c.Ar, look.Text, half(plateTop - band * 0.55));
   }
   // The pill starts just under the plate, and its width limit is the shape's width at the pill's
   // lower edge less a small margin, the narrowest point of the pill on a round chip.
   if (c.ShowTable && (c.Table ?? "").Length > 0) {
    double pillH = d * 0.14, pillY = plateBottom + d * 0.018;
    double surface = half(pillY + pillH) - d * 0.02;
    TableName(p, c, look, cx, pillY, pillH, surface);
   }
   // The code is drawn last so it lies over any decoration reaching the plate.
   Code(p, cx, plateMid, plateSide, c);
  }

  // The table name in a pill, split over two lines at the space nearest the
  // middle when a single line would be far too wide.
  private static void TableName(ArtPage p, QrCard c, Look look, double cx, double pillY, double pillH, double maxW) {
   string t = c.Table.Trim();
   // target is the single-line font size; textW leaves room for the pill's rounded ends.
   double target = pillH * 0.62;
   double textW = maxW - pillH * 0.7;
   double oneLine = QrFont.Width(t, target, true, c.Ar);
   // A split is tried only when the single line exceeds textW by more than 35% and the name has a
   // space, since BreakAt returns −1 otherwise. With pillH = 14 and maxW = 80, textW is 70.2, so a
   // split needs a width above about 94.8.
   int cut = oneLine > textW * 1.35 ? BreakAt(t) : -1;
   double pillW;
   if (cut > 0) {
    // The space at cut is dropped; both halves use a smaller size and the pill grows to the wider
    // half plus padding, capped at maxW, with flatter corners than the single-line capsule.
    string a = t.Substring(0, cut), b = t.Substring(cut + 1);
    double fit = pillH * 0.42;
    double natural = Math.Max(QrFont.Width(a, fit, true, c.Ar), QrFont.Width(b, fit, true, c.Ar));
    pillW = Math.Min(maxW, natural + pillH * 0.9);
    p.Fill(new ArtPath().Round(cx - pillW / 2, pillY, pillW, pillH, pillH / 3), look.Pill);
    Text(p, a, cx, pillY + pillH * 0.43, fit, true, c.Ar, look.PillText, pillW - pillH * 0.4);
    Text(p, b, cx, pillY + pillH * 0.88, fit, true, c.Ar, look.PillText, pillW - pillH * 0.4);
    return;
   }
   // The single-line pill never exceeds maxW; when the text is wider than textW, Text shrinks it
   // to fit inside the pill's padding.
   pillW = Math.Min(maxW, Math.Min(oneLine, textW) + pillH * 1.0);
   p.Fill(new ArtPath().Round(cx - pillW / 2, pillY, pillW, pillH, pillH / 2), look.Pill);
   Text(p, t, cx, pillY + pillH * 0.73, target, true, c.Ar, look.PillText, pillW - pillH * 0.6);
  }

  /// <summary>
  /// Picks the space closest to the middle index (length / 2, integer division); on a tie the
  /// earlier space wins because the comparison is strict. "Garden Table 12" has length 15 and
  /// middle 7 with spaces at 6 and 12, so it splits into "Garden" and "Table 12".
  /// </summary>
  private static int BreakAt(string t) {
   int best = -1;
   for (int i = 0; i < t.Length; i++)
    if (t[i] == ' ' && (best < 0 || Math.Abs(i - t.Length / 2) < Math.Abs(best - t.Length / 2))) best = i;
   return best;
  }

  /// <summary>
  /// r is the outer radius; each design places its rings or figures just inside it, between 0.885r
  /// and 0.965r, with line widths and figure sizes as fractions of d.
  /// </summary>
  private static void CompactDecor(ArtPage p, double cx, double cy, double d, QrShape shape, QrCard c, Look look) {
   double r = d / 2;
   switch (c.Design) {
    case "noor":
     Ring(p, cx, cy, r * 0.95, shape, r, c.Accent, d * 0.012);
     Around(p, cx, cy, r * 0.885, shape, 24, a => Star8(d * 0.012).Placed(cx + Math.Cos(a) * r * 0.885, cy + Math.Sin(a) * r * 0.885, a, 1), c.Accent, true);
     break;
    case "mashrabiya":
     Around(p, cx, cy, r * 0.93, shape, 28, a => Star8(d * 0.026).Placed(cx + Math.Cos(a) * r * 0.93, cy + Math.Sin(a) * r * 0.93, a, 1), look.Pill, false);
     break;
    case "qahwa":
     // On round chips each bean gets a seam stroked in the background colour; the loop repeats
     // Around's 22 angles and its top-arc skip, so seams land on beans. On square chips no seams
     // are drawn, since Around moves those beans onto the outline.
     Around(p, cx, cy, r * 0.93, shape, 22, a => Bean(d * 0.022).Placed(cx + Math.Cos(a) * r * 0.93, cy + Math.Sin(a) * r * 0.93, a + 1.2, 1), "#6B452E", false);
     for (int i = 0; i < 22; i++) {
      double b = i * 2 * Math.PI / 22;
      if (shape == QrShape.Round && Math.Sin(b) >= -0.8)
       p.Stroke(Seam(d * 0.022).Placed(cx + Math.Cos(b) * r * 0.93, cy + Math.Sin(b) * r * 0.93, b + 1.2, 1), look.Bg, d * 0.004, null, true);
     }
     break;
    case "sufra":
     Ring(p, cx, cy, r * 0.965, shape, r, look.Pill, d * 0.02);
     Ring(p, cx, cy, r * 0.91, shape, r, look.Pill, d * 0.005);
     break;
    case "chalk":
     // A dashed outline whose dash and gap lengths scale with d.
     p.Stroke(Outline(cx, cy, r * 0.94, shape), look.Text, d * 0.009, new[] { d * 0.028, d * 0.02 }, true);
     break;
    case "fresh":
     Around(p, cx, cy, r * 0.935, shape, 18, a => Leaf(d * 0.034).Placed(cx + Math.Cos(a) * r * 0.935, cy + Math.Sin(a) * r * 0.935, a + 1.57, 1), "#4C9A5B", false);
     break;
    default:
     p.Stroke(Outline(cx, cy, r * 0.96, shape), "#111111", d * 0.005);
     break;
   }
  }

  /// <summary>
  /// Round pieces get a circle; other shapes get a square of side 2r with corners rounded at 9% of
  /// r.
  /// </summary>
  private static ArtPath Outline(double cx, double cy, double r, QrShape shape) {
   return shape == QrShape.Round ? new ArtPath().Circle(cx, cy, r) : new ArtPath().Round(cx - r, cy - r, 2 * r, 2 * r, r * 0.09);
  }
  private static void Ring(ArtPage p, double cx, double cy, double r, QrShape shape, double outer, string color, double width) {
   p.Stroke(Outline(cx, cy, r, shape), color, width);
  }

  // Decorations are spaced every 360/n degrees; the bottom of a circle is left
  // free, and on a square each one is pushed out onto the outline.
  private static void Around(ArtPage p, double cx, double cy, double r, QrShape shape, int n, Func<double, ArtPath> make, string color, bool stroke) {
   // Angle i·360/n starts on the +x axis; with y growing downward as both layouts use it, sin(a) <
   // −0.8 is the arc above the centre between about 233° and 307°, where Compact puts the
   // headings. With n = 24 the angles 240° to 300° are skipped, leaving 19 figures.
   for (int i = 0; i < n; i++) {
    double a = i * 2 * Math.PI / n;
    if (shape == QrShape.Round && Math.Sin(a) < -0.8) continue;
    ArtPath s = make(a);
    if (shape == QrShape.Square) {
     double cos = Math.Cos(a), sin = Math.Sin(a);
     // k stretches the radius so the figure lands on the square of half-side r: at 0° k is 1, at
     // 45° it is √2 ≈ 1.414, moving the figure into the corner. The figure is shifted rather than
     // rebuilt, so it keeps the rotation of its circle position.
     double k = 1 / Math.Max(Math.Abs(cos), Math.Abs(sin));
     s = Shifted(s, cx + cos * r * k - (cx + cos * r), cy + sin * r * k - (cy + sin * r));
    }
    if (stroke) p.Fill(s, color);
    else p.Fill(s, color);
   }
  }

  /// <summary>
  /// Placed with rotation 0 and scale 1 serves here as a pure translation by (dx, dy).
  /// </summary>
  private static ArtPath Shifted(ArtPath s, double dx, double dy) {
   return s.Placed(dx, dy, 0, 1);
  }
  private static double Sq(double v) { return v * v; }

  // ---------- poster ----------
  private static void Poster(ArtPage p, double x, double y, double w, double h, QrCard c, Look look) {
   // The cursor starts 7.5% down the page and moves past the logo and shop name, while the
   // headline, plate and table pill are anchored to plateTop at 30% of the height, not to the
   // cursor.
   double cx = x + w / 2;
   PosterDecor(p, x, y, w, h, c, look);
   double plate = w * 0.64;
   double plateTop = y + h * 0.3;
   double cursor = y + h * 0.075;
   if (c.Logo != null) {
    // Logo width is 8.5% of the page height, and its height follows the image's aspect ratio.
    double lw = h * 0.085, lh = lw * c.Logo.H / c.Logo.W;
    p.Image(c.Logo, cx - lw / 2, cursor - h * 0.03, lw, lh);
    cursor += h * 0.07;
   }
   if (c.ShowShop && (c.Shop ?? "").Length > 0) {
    Text(p, c.Shop, cx, cursor + h * 0.035, h * 0.052, true, c.Ar, look.Text, w * 0.8);
    cursor += h * 0.058;
   }
   if ((c.Headline ?? "").Length > 0)
    Text(p, c.Headline, cx, plateTop - h * 0.03, h * 0.038, false, c.Ar, look.Text, w * 0.82);
   // The table pill starts 3.5% of the height below the plate's bottom edge.
   if (c.ShowTable && (c.Table ?? "").Length > 0)
    TableName(p, c, look, cx, plateTop + plate + h * 0.035, h * 0.08, w * 0.72);
   Code(p, cx, plateTop + plate / 2, plate, c);
  }

  // Sizes scale with the page width, taken as 148 units across.
  private static void PosterDecor(ArtPage p, double x, double y, double w, double h, QrCard c, Look look) {
   // s is one unit of a 148-wide page, so at w = 148 every literal size below is in page units,
   // and at w = 296 all of them double.
   double s = w / 148, cx = x + w / 2;
   switch (c.Design) {
    case "noor":
     p.Stroke(new ArtPath().Round(x + 7 * s, y + 7 * s, w - 14 * s, h - 14 * s, 9 * s), c.Accent, 1.1 * s);
     p.Stroke(new ArtPath().Round(x + 10 * s, y + 10 * s, w - 20 * s, h - 20 * s, 7 * s), c.Accent, 0.3 * s);
     for (int i = -3; i <= 3; i++) {
      double fx = cx + i * (13 * s);
      p.Fill(Star8(1.7 * s).Placed(fx, y + h - 16 * s, 0, 1), c.Accent);
     }
     break;
    case "mashrabiya": {
     double cell = 9 * s;
     // Cells are floored to a whole count, then stretched to fill the page exactly: at w = 148,
     // cell is 9, cols is 16 and cw is 9.25. Stars fill the top and bottom rows across every
     // column but run down the sides only for rows 1 to rows − 2, so corners are not drawn twice.
     int cols = (int)Math.Floor(w / cell), rows = (int)Math.Floor(h / cell);
     double cw = w / cols, ch = h / rows;
     for (int i = 0; i < cols; i++)
      foreach (double fy in new[] { y + ch / 2, y + h - ch / 2 })
       p.Fill(Star8(cw * 0.42).Placed(x + (i + 0.5) * cw, fy, 0, 1), look.Pill);
     for (int j = 1; j < rows - 1; j++)
      foreach (double fx in new[] { x + cw / 2, x + w - cw / 2 })
       p.Fill(Star8(cw * 0.42).Placed(fx, y + (j + 0.5) * ch, 0, 1), look.Pill);
     // The arch spans 76% of the width, peaks at 19% of the height and ends at 88%; it is filled
     // after the border stars and before everything Poster draws afterwards.
     double arw = w * 0.76, al = cx - arw / 2, at = y + h * 0.19;
     ArtPath arch = new ArtPath().M(al, y + h * 0.88).L(al, at + arw * 0.42)
      .C(al, at + arw * 0.16, cx - arw * 0.2, at + arw * 0.04, cx, at)
      .C(cx + arw * 0.2, at + arw * 0.04, al + arw, at + arw * 0.16, al + arw, at + arw * 0.42)
      .L(al + arw, y + h * 0.88).Z();
     p.Fill(arch, "#FFF9EC");
     break;
    }
    case "qahwa": {
     double bandTop = y + h * 0.9;
     // The band's top is a single wavy curve; its lower corners go one unit past the page so the
     // clip, not the fill, makes the bottom border.
     ArtPath band = new ArtPath().M(x, bandTop).C(x + w * 0.3, bandTop - h * 0.06, x + w * 0.65, bandTop + h * 0.07, x + w, bandTop - h * 0.02)
      .L(x + w, y + h + 1).L(x, y + h + 1).Z();
     p.Fill(band, "#3E2618");
     Cup(p, x + w * 0.5, y + h * 0.945, 11 * s);
     // Each triple is a bean's x as a fraction of width, its y as a fraction of height and its
     // rotation in radians.
     double[][] dots = { new[] { 0.12, 0.10, 0.5 }, new[] { 0.86, 0.09, 1.1 }, new[] { 0.09, 0.42, 1.9 }, new[] { 0.91, 0.5, 2.4 }, new[] { 0.14, 0.74, 0.3 }, new[] { 0.88, 0.76, 1.5 } };
     foreach (var t in dots) {
      p.Fill(Bean(4.2 * s).Placed(x + t[0] * w, y + t[1] * h, t[2], 1), "#7A5237");
      p.Stroke(Seam(4.2 * s).Placed(x + t[0] * w, y + t[1] * h, t[2], 1), look.Bg, 0.5 * s, null, true);
     }
     break;
    }
    case "sufra":
     p.Fill(new ArtPath().Rect(x, y, w, 8 * s), look.Pill);
     p.Fill(new ArtPath().Rect(x, y + h - 8 * s, w, 8 * s), look.Pill);
     p.Fill(Fork(11 * s).Placed(x + 15 * s, y + h * 0.55, 0, 1), look.Pill);
     p.Fill(Spoon(11 * s).Placed(x + w - 15 * s, y + h * 0.55, 0, 1), look.Pill);
     break;
    case "chalk":
     p.Stroke(new ArtPath().Round(x + 8 * s, y + 8 * s, w - 16 * s, h - 16 * s, 5 * s), look.Text, 0.9 * s, new[] { 7 * s, 3.5 * s }, true);
     Arrow(p, cx - w * 0.42, y + h * 0.3, 0.7, 12 * s, look.Text);
     // The two arrows mirror each other across the vertical centre line, at angles 0.7 and π −
     // 0.7, both at 30% of the height.
     Arrow(p, cx + w * 0.42, y + h * 0.30, Math.PI - 0.7, 12 * s, look.Text);
     break;
    case "fresh":
     // The second sprig's angle is about 0.8 + π, so the sprigs grow from opposite corners toward
     // the middle.
     Sprig(p, x + 8 * s, y + 8 * s, 0.8, 32 * s, "#4C9A5B");
     Sprig(p, x + w - 8 * s, y + h - 8 * s, 3.94, 32 * s, "#4C9A5B");
     Citrus(p, x + w - 15 * s, y + 15 * s, 11 * s);
     Citrus(p, x + 15 * s, y + h - 15 * s, 11 * s);
     break;
    default:
     p.Stroke(new ArtPath().Round(x + 6 * s, y + 6 * s, w - 12 * s, h - 12 * s, 4 * s), "#111111", 0.35 * s);
     break;
   }
  }

  // ---------- the one QR: module-accurate, logo protected, quiet zone printed ----------
  private static void Code(ArtPage p, double cx, double cy, double plate, QrCard c) {
   // Level H is used with a logo; its error correction recovers more damaged modules than M, which
   // the cleared centre depends on.
   QrLevel level = c.Logo == null ? QrLevel.M : QrLevel.H;
   bool[,] grid = QrEncoder.Encode(c.Url, level);
   // box adds the quiet zone on both sides: n = 25 gives box = 33, and a plate of 66 then gives
   // cells of 2.
   int n = grid.GetLength(0), box = n + 2 * EdgeSpace;
   double cell = plate / box;
   double left = cx - plate / 2, top = cy - plate / 2;
   // flat white under it so the page colour never touches the code
   p.Fill(new ArtPath().Round(left, top, plate, plate, cell * 1.5), "#FFFFFF");
   int clear = 0, clearLast = 0;
   if (c.Logo != null) {
    // The cleared square is 20% of the side, floored and made odd. With n = 25, clear is 5 and
    // clearLast is 10, so rows and columns 10 to 14 stay blank with 10 modules on each side; QR
    // sides are odd, so n − clear is even and the hole is exactly centred.
    clear = (int)(n * 0.2);
    if (clear % 2 == 0) clear++;           // odd, so the hole stays cell-centred
    clearLast = (n - clear) / 2;
   }
   ArtPath modules = new ArtPath();
   for (int r = 0; r < n; r++) {
    int col = 0;
    while (col < n) {
     // Each row is walked in runs: a light or cleared module advances one column, and a dark
     // stretch becomes one rectangle ending at the first light module, the cleared square or the
     // row end.
     if (!grid[r, col] || (clear > 0 && r >= clearLast && r < clearLast + clear && col >= clearLast && col < clearLast + clear)) { col++; continue; }
     int run = col;
     while (col < n && grid[r, col] && !(clear > 0 && r >= clearLast && r < clearLast + clear && col >= clearLast && col < clearLast + clear)) col++;
     modules.Rect(left + (run + EdgeSpace) * cell, top + (r + EdgeSpace) * cell, (col - run) * cell, cell);
    }
   }
   // All modules form one path, filled once.
   p.Fill(modules, "#000000");
   if (c.Logo != null) {
    // the logo fits inside the cleared square, keeping its proportions
    double keepL = left + (clearLast + EdgeSpace) * cell, side = clear * cell;
    // The logo keeps an 8% margin inside the cleared square and is sized to the full inner height,
    // then narrowed if too wide: with clear = 5 and cell = 2, side is 10 and inner is 8, and a 200
    // by 100 image first gets 16 by 8, then 8 by 4.
    double pad = side * 0.08, inner = side - 2 * pad;
    double lh = inner, lw = lh * c.Logo.W / c.Logo.H;
    if (lw > inner) { lw = inner; lh = lw * c.Logo.H / c.Logo.W; }
    p.Image(c.Logo, keepL + (side - lw) / 2, top + (clearLast + EdgeSpace) * cell + (side - lh) / 2, lw, lh);
   }
  }

  // ---------- text ----------
  private static void Text(ArtPage p, string text, double cx, double baseline, double size, bool bold, bool ar, string color, double maxW) {
   // Nothing is drawn for empty text or a non-positive width limit, which half yields outside a
   // round chip.
   if (string.IsNullOrEmpty(text) || maxW <= 0) return;
   double w = QrFont.Width(text, size, bold, ar);
   // Too-wide text is scaled in proportion to fill maxW exactly: width 120 at size 10 with maxW 90
   // becomes size 7.5. It is then centred on cx by starting half its width to the left.
   if (w > maxW) { size *= maxW / w; w = maxW; }
   p.Fill(QrFont.Line(text, cx - w / 2, baseline, size, bold, ar), color);
  }

  // ---------- figures (centred on (0,0), facing up) ----------
  private static ArtPath Star8(double r) {
   ArtPath s = new ArtPath();
   for (int i = 0; i < 16; i++) {
    // Sixteen vertices alternate between r and 0.62r, 22.5° apart and starting at −90°, so one
    // point faces up in y-down coordinates.
    double a = i * Math.PI / 8 - Math.PI / 2, rad = i % 2 == 0 ? r : r * 0.62;
    double px = Math.Cos(a) * rad, py = Math.Sin(a) * rad;
    if (i == 0) s.M(px, py); else s.L(px, py);
   }
   return s.Z();
  }
  private static ArtPath Bean(double r) { return new ArtPath().Ellipse(0, 0, r, r * 0.66); }
  /// <summary>
  /// An S-shaped stroke across a bean of the same r, which callers stroke in the background colour.
  /// </summary>
  private static ArtPath Seam(double r) { return new ArtPath().M(-r * 0.85, 0).C(-r * 0.3, -r * 0.3, r * 0.3, r * 0.3, r * 0.85, 0); }
  /// <summary>
  /// Two quadratic curves from (−r, 0) to (r, 0), bulging 0.6r up and down, make a pointed leaf
  /// lying along x.
  /// </summary>
  private static ArtPath Leaf(double r) { return new ArtPath().M(-r, 0).Q(0, -r * 0.6, r, 0).Q(0, r * 0.6, -r, 0).Z(); }
  // A coffee cup: body, handle, three wisps of steam.
  private static void Cup(ArtPage p, double cx, double cy, double s) {
   string cream = "#FBF3E4";
   // The body runs from a flat rim at cy − 0.6s to a rounded base at cy + 0.75s; the handle is an
   // open stroke on the right, and three steam curves rise above the rim at −0.55s, 0 and +0.55s.
   ArtPath body = new ArtPath().M(cx - s, cy - s * 0.6).L(cx + s, cy - s * 0.6).C(cx + s, cy + s * 0.5, cx + s * 0.5, cy + s * 0.75, cx, cy + s * 0.75)
    .C(cx - s * 0.5, cy + s * 0.75, cx - s, cy + s * 0.5, cx - s, cy - s * 0.6).Z();
   p.Fill(body, cream);
   p.Stroke(new ArtPath().M(cx + s, cy - s * 0.3).C(cx + s * 1.7, cy - s * 0.4, cx + s * 1.7, cy + s * 0.5, cx + s * 0.75, cy + s * 0.35), cream, s * 0.16, null, true);
   for (int i = -1; i <= 1; i++) {
    double fx = cx + i * s * 0.55;
    p.Stroke(new ArtPath().M(fx, cy - s * 0.85).C(fx + s * 0.3, cy - s * 1.1, fx - s * 0.3, cy - s * 1.35, fx, cy - s * 1.65), cream, s * 0.12, null, true);
   }
  }
  // la fourchette & la cuillère
  private static ArtPath Fork(double s) {
   ArtPath f = new ArtPath();
   double w = s * 0.14;
   // Three tines 0.32s apart sit above a bridge and a long handle, all rounded rectangles, so the
   // figure spans −2s to 2.3s in y.
   for (int i = -1; i <= 1; i++) f.Round(i * s * 0.32 - w / 2, -s * 2.0, w, s * 1.2, w / 2);
   f.Round(-s * 0.4, -s * 1.0, s * 0.8, s * 0.42, s * 0.2);
   f.Round(-w * 0.7, -s * 0.7, w * 1.4, s * 3.0, w * 0.7);
   return f;
  }
  private static ArtPath Spoon(double s) {
   // A bowl ellipse centred at −1.4s and a handle reaching 2.3s, the same lower end as the fork.
   ArtPath sp = new ArtPath().Ellipse(0, -s * 1.4, s * 0.48, s * 0.68);
   double w = s * 0.14;
   sp.Round(-w * 0.7, -s * 0.8, w * 1.4, s * 3.1, w * 0.7);
   return sp;
  }
  private static void Arrow(ArtPage p, double x, double y, double a, double len, string color) {
   double ex = x + Math.Cos(a) * len, ey = y + Math.Sin(a) * len;
   // The shaft bends through a control point turned 0.5 rad from a; the head is two strokes from
   // the tip at a + 2.6 and a − 2.4, so its barbs point back along the shaft.
   ArtPath arr = new ArtPath().M(x, y).Q(x + Math.Cos(a + 0.5) * len * 0.5, y + Math.Sin(a + 0.5) * len * 0.5, ex, ey)
    .M(ex + Math.Cos(a + 2.6) * len * 0.35, ey + Math.Sin(a + 2.6) * len * 0.35).L(ex, ey)
    .L(ex + Math.Cos(a - 2.4) * len * 0.35, ey + Math.Sin(a - 2.4) * len * 0.35);
   p.Stroke(arr, color, len * 0.08, null, true);
  }
  private static void Sprig(ArtPage p, double x, double y, double a, double len, string color) {
   double ex = x + Math.Cos(a) * len, ey = y + Math.Sin(a) * len;
   p.Stroke(new ArtPath().M(x, y).L(ex, ey), color, len * 0.03, null, true);
   for (int i = 1; i <= 5; i++) {
    // Five leaf pairs sit at t = 1/6 to 5/6 along the stem, shrinking from about 0.162len to
    // 0.128len, each turned 0.9 rad to either side and offset by its own radius so it starts at
    // the stem.
    double t = i / 6.0, lx = x + Math.Cos(a) * len * t, ly = y + Math.Sin(a) * len * t, r = len * (0.17 - t * 0.05);
    p.Fill(Leaf(r).Placed(lx + Math.Cos(a + 0.9) * r, ly + Math.Sin(a + 0.9) * r, a + 0.9, 1), color);
    p.Fill(Leaf(r).Placed(lx + Math.Cos(a - 0.9) * r, ly + Math.Sin(a - 0.9) * r, a - 0.9, 1), color);
   }
  }
  private static void Citrus(ArtPage p, double cx, double cy, double r) {
   p.Fill(new ArtPath().Circle(cx, cy, r), "#EE8A1D");
   p.Fill(new ArtPath().Circle(cx, cy, r * 0.84), "#FFF0CE");
   for (int i = 0; i < 8; i++) {
    // Eight wedges at 45° steps, offset 22.5°, each nudged 0.05r outward and scaled to 92%, so the
    // lighter inner disc shows between them.
    double a = i * Math.PI / 4 + Math.PI / 8;
    ArtPath seg = new ArtPath().M(0, 0).L(r * 0.74, -r * 0.27).Q(r * 0.86, 0, r * 0.74, r * 0.27).Z();
    p.Fill(seg.Placed(cx + Math.Cos(a) * r * 0.05, cy + Math.Sin(a) * r * 0.05, a, 0.92), "#F4A23C");
   }
  }
 }
}
