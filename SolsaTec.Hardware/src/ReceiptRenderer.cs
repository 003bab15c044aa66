using System.Text;
using ZalteRio;
namespace SolsaTec.Hardware;

// A receipt for the thermal printer: ZalteRio's receipt model plus how this printer takes it.
public sealed class ReceiptDoc
{
    public ReceiptModel Model = new ReceiptModel();
    public int Width = 48;                // characters per line: 48 on 80 mm paper, 32 on 58 mm
    public string CodePage = "";          // text encoding, a .NET name or number; "" = ASCII
    public int CodePageTable = -2;        // ESC t n for the printer's table; below 0 sends none
    public bool Drawer;                   // kick the drawer with this receipt
}

// Paints a ReceiptDoc as ESC/POS text: header, meta rows, lines, totals, footer with its QR codes,
// then feed and cut.
public static class ReceiptRenderer
{
    public static byte[] Render(ReceiptDoc doc, byte[]? kick)
    {
        ReceiptModel m = doc.Model;
        int w = Math.Max(16, doc.Width);
        Encoding enc = Enc(doc.CodePage);
        var o = new List<byte>();
        o.AddRange(EscPos.Init);
        // As in a raster job, the kick goes right after init, so the drawer opens while printing.
        if (kick != null && kick.Length > 0) o.AddRange(kick);
        if (doc.CodePageTable >= 0) o.AddRange(EscPos.CodePageTable(doc.CodePageTable));

        o.AddRange(EscPos.Align(1));
        if (!string.IsNullOrEmpty(m.CopyWord)) Styled(o, m.CopyWord, ReceiptRow.Body, true, enc);
        if (m.Header.Shop.Length > 0) { o.AddRange(EscPos.Size(2, 2)); o.AddRange(EscPos.Line(m.Header.Shop, enc)); o.AddRange(EscPos.Size(1, 1)); }
        foreach (string l in m.Header.Lines) o.AddRange(EscPos.Line(l, enc));
        if (m.Header.Title.Length > 0) Styled(o, m.Header.Title, ReceiptRow.Body, true, enc);
        if (!string.IsNullOrEmpty(m.Header.Heading)) o.AddRange(EscPos.Line(m.Header.Heading, enc));
        o.AddRange(EscPos.Align(0));

        Rows(o, m.Meta, w, enc);
        if (m.Lines.Count > 0)
        {
            o.AddRange(EscPos.Line(new string('-', w), enc));
            if (m.Columns.Item.Length > 0) { o.AddRange(EscPos.Line(Pair(m.Columns.Item, m.Columns.Total, w), enc)); o.AddRange(EscPos.Line(new string('-', w), enc)); }
            foreach (ReceiptItem it in m.Lines)
            {
                o.AddRange(EscPos.Line(it.Name, enc));
                if (it.Alt.Length > 0) o.AddRange(EscPos.Line(it.Alt, enc));
                if (it.Modifiers.Length > 0) o.AddRange(EscPos.Line("  " + it.Modifiers, enc));
                if (it.Description.Length > 0) o.AddRange(EscPos.Line("  " + it.Description, enc));
                string qty = it.Qty + (it.Unit.Length > 0 ? " " + it.Unit : "");
                o.AddRange(EscPos.Line(Pair("  " + qty + " x " + it.Price, it.Total, w), enc));
                if (it.Discount.Length > 0) o.AddRange(EscPos.Line(Pair("  " + it.DiscountLabel, it.Discount, w), enc));
                if (it.Promo.Length > 0) o.AddRange(EscPos.Line("  " + it.Promo, enc));
            }
            o.AddRange(EscPos.Line(new string('-', w), enc));
        }
        Rows(o, m.Totals, w, enc);

        ReceiptFooter f = m.Footer;
        o.AddRange(EscPos.Align(1));
        foreach (string l in f.Lines) o.AddRange(EscPos.Line(l, enc));
        Qr(o, f.EtaLink, f.EtaLabel, w, enc);
        if (f.PayQrLabel != null) o.AddRange(EscPos.Line(f.PayQrLabel, enc));
        Qr(o, f.StampLink, f.StampLabel, w, enc);
        Qr(o, f.ReviewLink, f.ReviewLabel, w, enc);
        if (f.Signature != null) o.AddRange(EscPos.Line(f.Signature, enc));
        if (f.Thanks != null) Styled(o, f.Thanks, ReceiptRow.Body, true, enc);
        o.AddRange(EscPos.Align(0));
        o.AddRange(EscPos.FeedLines(4));
        o.AddRange(EscPos.PartialCut);
        return o.ToArray();
    }

    private static void Rows(List<byte> o, List<ReceiptRow> rows, int w, Encoding enc)
    {
        foreach (ReceiptRow r in rows)
        {
            if (r.Type == ReceiptRow.Rule) o.AddRange(EscPos.Line(new string('-', w), enc));
            else Styled(o, r.Type == ReceiptRow.Pair ? Pair(r.Label, r.Value, w) : r.Label, r.Style, r.Strong, enc);
        }
    }

    // Big rows print double height (same width, so the columns still fit); small ones in font B.
    private static void Styled(List<byte> o, string text, string style, bool strong, Encoding enc)
    {
        if (strong) o.AddRange(EscPos.BoldOn);
        if (style == ReceiptRow.Big) o.AddRange(EscPos.Size(1, 2));
        if (style == ReceiptRow.Small) o.AddRange(EscPos.Font(1));
        o.AddRange(EscPos.Line(text, enc));
        if (style == ReceiptRow.Small) o.AddRange(EscPos.Font(0));
        if (style == ReceiptRow.Big) o.AddRange(EscPos.Size(1, 1));
        if (strong) o.AddRange(EscPos.BoldOff);
    }

    // Label left, value right; when both do not fit on one line the value goes right on the next.
    private static string Pair(string label, string value, int w)
    {
        label ??= ""; value ??= "";
        if (label.Length + 1 + value.Length <= w) return label + new string(' ', w - label.Length - value.Length) + value;
        return label + "\n" + value.PadLeft(w);
    }

    private static void Qr(List<byte> o, string? link, string? label, int w, Encoding enc)
    {
        if (string.IsNullOrEmpty(link)) return;
        var rows = new List<string>();
        foreach (object r in ReceiptModel.QrRows(link)) rows.Add((string)r);
        if (rows.Count == 0) return;
        var qr = new ReceiptQr { Label = label ?? "", Rows = rows.ToArray() };
        byte[] bits = qr.Bits(ReceiptQr.ModuleDots(rows.Count, w), out int side);
        o.AddRange(EscPos.Raster(bits, side, side));
        if (qr.Label.Length > 0) o.AddRange(EscPos.Line(qr.Label, enc));
    }

    private static Encoding Enc(string codePage)
    {
        if (string.IsNullOrWhiteSpace(codePage)) return Encoding.ASCII;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return int.TryParse(codePage, out int n) ? Encoding.GetEncoding(n) : Encoding.GetEncoding(codePage);
    }
}
