/*
 * Turns one sale, an optional shop and options into a plain receipt model that every printer
 * reads, and serialises that model to JSON. Build fills in defaults and chooses the word bag, then
 * hands everything to a single-use Builder. Builder's Run fills a fresh model in a fixed order:
 * header, meta rows (desktop or cloud profile), column labels, item lines, totals (desktop or
 * cloud), vendor tax notes, the slip or app-collects tail, and the footer. Builder methods append
 * to shared Meta and Totals lists, so the order of calls is the printed order. ToJson walks the
 * finished model, and QrRows turns footer links into rows of '1' and '0'.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // One receipt as DATA — the shape the thermal printer, the A4 printer
    // and the html receipt each paint from, so the three can no longer
    // disagree about a number.
    //
    // Shop and sale hold what the API returns, already checked. This
    // builder owns the how: which lines a sale shows, what each one's
    // totals become, which labels. Saying it once is what keeps the
    // printer and the page from drifting apart.
    public sealed class ReceiptModel
    {
        /// <summary>
        /// Written into the JSON as "v".
        /// </summary>
        public const int Version = 1;

        /// <summary>
        /// Run overwrites this with the sale's Kind. The Builder compares it against "SALE",
        /// "RETURN" and "VOID" exactly, so any other value is treated as none of them.
        /// </summary>
        public string Kind = "SALE";
        /// <summary>
        /// Invoice is true only when the desktop profile and the invoice option are both set. Rtl
        /// follows the Arabic option. Provisional is set when the sale has no receipt number but
        /// does carry a non-blank provisional number.
        /// </summary>
        public bool Invoice, Rtl, Provisional;
        /// <summary>
        /// Only the cloud profile sets this. On desktop it stays null, and ToJson then leaves out
        /// "copy_word".
        /// </summary>
        public string CopyWord;
        /// <summary>
        /// Number comes from the sale's DisplayNo. Currency becomes "" when the shop has none, and
        /// MoneyCur then prints the bare amount.
        /// </summary>
        public string Number = "", Currency = "";
        public ReceiptHeader Header = new ReceiptHeader();
        /// <summary>
        /// Meta holds the rows printed above the item lines and Totals the rows below them, each in
        /// the order the Builder added them.
        /// </summary>
        public List<ReceiptRow> Meta = new List<ReceiptRow>();
        public ReceiptColumns Columns = new ReceiptColumns();
        public List<ReceiptItem> Lines = new List<ReceiptItem>();
        public List<ReceiptRow> Totals = new List<ReceiptRow>();
        public ReceiptFooter Footer = new ReceiptFooter();

        // One row by key, or null. Cheaper than shipping a printer to
        // inspect the model.
        public ReceiptRow Find(string key)
        {
            // Meta is searched before Totals, and the first match wins. A key added more than
            // once, such as one "dvt" row per vendor tax note, returns only its first row.
            foreach (ReceiptRow r in Meta) if (r.Key == key) return r;
            foreach (ReceiptRow r in Totals) if (r.Key == key) return r;
            return null;
        }

        /// <summary>The model for this sale — never null.
        /// Shop may be null (test print): a shop is optional, a sale is
        /// not.
        /// </summary>
        public static ReceiptModel Build(Sale sale, ReceiptShop shop, ReceiptOptions options)
        {
            // The sale is the one required input. A missing shop becomes an empty ReceiptShop so
            // the Builder can read its fields directly. Missing options become defaults, and a
            // missing country falls back to the Egypt rules.
            if (sale == null) throw new ArgumentNullException("sale");
            if (shop == null) shop = new ReceiptShop();
            ReceiptOptions o = options ?? new ReceiptOptions();
            ReceiptCountryRules c = o.Country ?? ReceiptCountryRules.Egypt;
            bool ar = o.Arabic;
            bool desktop = o.Profile == ReceiptProfile.Desktop;
            // Invoice needs the desktop profile: a cloud build with Invoice set still produces an
            // ordinary receipt.
            bool invoice = desktop && o.Invoice;
            // Words passed in the options win. Otherwise desktop uses the Lang bag and the till
            // uses the Till bag, both keyed by language.
            IReceiptWords w = o.Words
                              ?? (desktop ? ReceiptWords.Lang(ar) : ReceiptWords.Till(ar));
            // Each Builder owns one new model and fills it in a single Run, so the two must not be
            // reused together.
            Builder b = new Builder(sale, shop, o, c, w, desktop, invoice, ar);
            return b.Run();
        }

        // ------------------------------------------------------ json
        public JsonObj ToJson()
        {
            // Optional parts are left out rather than written as null: copy_word, heading, and the
            // footer's eta, pay_qr, stamp, review, signature and thanks. The list-valued keys are
            // always present, even when empty.
            JsonObj root = JsonText.Obj()
                .Set("v", Version)
                .Set("kind", Kind)
                .Set("invoice", Invoice)
                .Set("rtl", Rtl)
                .Set("provisional", Provisional)
                .Set("number", Number)
                .Set("currency", Currency);
            if (CopyWord != null) root.Set("copy_word", CopyWord);

            JsonObj head = JsonText.Obj()
                .Set("logo", Header.Logo)
                .Set("shop", Header.Shop)
                .Set("lines", new List<object>(Header.Lines.ToArray()))
                .Set("title", Header.Title);
            // The heading is written only when it is non-empty, which happens only on the cloud
            // profile for a VAT-registered sale.
            if (!string.IsNullOrEmpty(Header.Heading)) head.Set("heading", Header.Heading);
            root.Set("header", head);

            root.Set("meta", Rows(Meta));
            root.Set("columns", JsonText.Obj()
                .Set("item", Columns.Item)
                .Set("qty", Columns.Qty)
                .Set("price", Columns.Price)
                .Set("total", Columns.Total));

            List<object> items = new List<object>();
            foreach (ReceiptItem it in Lines) items.Add(it.ToJson());
            root.Set("lines", items);
            root.Set("totals", Rows(Totals));

            JsonObj foot = JsonText.Obj();
            // EtaLink alone decides whether the eta object appears. Its id may be null when the
            // options gave no id.
            if (Footer.EtaLink != null)
                foot.Set("eta", JsonText.Obj()
                    .Set("link", Footer.EtaLink)
                    .Set("id", Footer.EtaId)
                    .Set("label", Footer.EtaLabel));
            if (Footer.PayQrLabel != null) foot.Set("pay_qr", Footer.PayQrLabel);
            if (Footer.StampLink != null)
                foot.Set("stamp", JsonText.Obj()
                    .Set("link", Footer.StampLink)
                    .Set("label", Footer.StampLabel ?? "")
                    .Set("qr", QrRows(Footer.StampLink)));
            if (Footer.ReviewLink != null)
                foot.Set("review", JsonText.Obj()
                    .Set("link", Footer.ReviewLink)
                    .Set("label", Footer.ReviewLabel ?? "")
                    .Set("qr", QrRows(Footer.ReviewLink)));
            if (Footer.Signature != null) foot.Set("signature", Footer.Signature);
            // Footer lines are always written, so an empty footer gives "lines": [].
            foot.Set("lines", new List<object>(Footer.Lines.ToArray()));
            if (Footer.Thanks != null) foot.Set("thanks", Footer.Thanks);
            root.Set("footer", foot);
            return root;
        }

        public string ToJsonString()
        {
            return JsonText.Write(ToJson());
        }

        // A QR code as rows of '1'/'0' — empty when the text will not encode
        public static List<object> QrRows(string text)
        {
            List<object> rows = new List<object>();
            if (string.IsNullOrEmpty(text)) return rows;
            bool[,] grid;
            try
            {
                grid = QrEncoder.Encode(text);
            }
            catch (Exception)
            {
                return rows;
            }
            // The grid is indexed [row, column]: dimension 0 gives the height and dimension 1 the
            // width. A 21 by 21 grid becomes 21 strings of 21 characters, with true written as
            // '1'.
            int height = grid.GetLength(0);
            for (int y = 0; y < height; y++)
            {
                char[] row = new char[grid.GetLength(1)];
                for (int x = 0; x < row.Length; x++)
                    row[x] = grid[y, x] ? '1' : '0';
                rows.Add(new string(row));
            }
            return rows;
        }

        /// <summary>
        /// Converts each row with its own ToJson and keeps the list order.
        /// </summary>
        static List<object> Rows(List<ReceiptRow> rows)
        {
            List<object> list = new List<object>();
            foreach (ReceiptRow r in rows) list.Add(r.ToJson());
            return list;
        }

        /// <summary>
        /// Holds the inputs for one build together with flags derived from them. Every method
        /// appends to m, so the order in which Run and each method make their calls is the order in
        /// which rows print.
        /// </summary>
        sealed class Builder
        {
            readonly Sale s;
            readonly ReceiptShop shop;
            readonly ReceiptOptions o;
            readonly ReceiptCountryRules c;
            readonly IReceiptWords w;
            readonly bool desktop, invoice, ar;
            /// <summary>
            /// Return and void are matched on the exact Kind strings; any other kind, such as
            /// "SALE", is neither.
            /// </summary>
            readonly bool isReturn, isVoid;
            readonly ReceiptModel m = new ReceiptModel();
            readonly string moneyFmt, pctSign;

            public Builder(Sale sale, ReceiptShop sh, ReceiptOptions opt,
                           ReceiptCountryRules country, IReceiptWords words,
                           bool desk, bool inv, bool arabic)
            {
                s = sale; shop = sh; o = opt; c = country; w = words;
                desktop = desk; invoice = inv; ar = arabic;
                isReturn = s.Kind == "RETURN";
                isVoid = s.Kind == "VOID";
                // The model carries NUMBERS: the two printers shape money differently
                string frac = c.MinorDigits > 0
                    ? "." + new string('0', c.MinorDigits) : "";
                moneyFmt = (desktop ? "0" : "#,##0") + frac;
                // The Arabic percent sign is used only for desktop Arabic receipts; every other
                // case uses "%".
                pctSign = desktop && ar ? "٪" : "%";
            }

            // WORDS ride with the bag they came from: local first, catalogue
            // under them.
            string W(string key) { return w.Word(key); }
            /// <summary>
            /// Formats a word from the same bag that W reads, with the given arguments filled in.
            /// </summary>
            string F(string key, params object[] args)
            {
                return ReceiptWords.Format(w, key, args);
            }
            string Money(decimal v) { return v.ToString(moneyFmt, Fmt.Inv); }
            /// <summary>
            /// MoneyCur reads m.Currency. Run sets Currency before it builds anything, so every
            /// later call sees the shop's currency.
            /// </summary>
            string MoneyCur(decimal v)
            {
                return m.Currency.Length > 0 ? Money(v) + " " + m.Currency : Money(v);
            }
            string Pct(decimal p)
            {
                // Desktop formats through Fmt.Qty. The cloud uses "0.##", so 14 prints as "14" and
                // 12.5 as "12.5".
                return desktop ? Fmt.Qty(p) : p.ToString("0.##", Fmt.Inv);
            }
            static bool Blank(string x) { return Fmt.IsBlank(x); }

            void Meta(ReceiptRow r) { m.Meta.Add(r); }
            void Total(ReceiptRow r) { m.Totals.Add(r); }

            /// <summary>
            /// Pair passes true and PairText passes false as PairOf's last argument. Amounts,
            /// numbers and phones go through Pair, and free text such as names, notes and tender
            /// words goes through PairText.
            /// </summary>
            ReceiptRow Pair(string key, string label, string value, string style)
            {
                return ReceiptRow.PairOf(key, label, value, style, true);
            }
            ReceiptRow PairText(string key, string label, string value, string style)
            {
                return ReceiptRow.PairOf(key, label, value, style, false);
            }
            ReceiptRow Text(string key, string text, string style)
            {
                return ReceiptRow.TextOf(key, text, style);
            }

            // ----------------------------------------------------- build
            public ReceiptModel Run()
            {
                // Currency is set before any row uses MoneyCur. Totals are built before SlipTail,
                // which removes payment rows from them. Vendor tax notes are added before the slip
                // or app-collects tail, so they stay above it.
                m.Kind = s.Kind;
                m.Invoice = invoice;
                m.Rtl = ar;
                // The receipt is provisional when ReceiptNo is 0 or below and the sale carries a
                // non-blank provisional number. With neither, the desktop profile labels the
                // receipt a test print.
                m.Provisional = s.ReceiptNo <= 0 && !Blank(s.Provisional);
                m.Number = s.DisplayNo;
                m.Currency = shop.Currency ?? "";
                Header();

                if (desktop) MetaDesktop();
                else MetaCloud();

                m.Columns.Item = W("item");
                m.Columns.Qty = W("qty");
                m.Columns.Price = W("price");
                m.Columns.Total = W("line_total");
                Lines();

                if (desktop) TotalsDesktop();
                else TotalsCloud();

                // VENDOR tax notes under every total — explicit data, so a
                // plugin's PrintReceipt never regex-parses our HTML again
                if (o.TaxNotes != null && o.TaxNotes.Count > 0)
                {
                    Total(ReceiptRow.RuleOf("dvt_rule"));
                    foreach (string[] pair in o.TaxNotes)
                    {
                        if (pair == null || pair.Length < 2) continue;
                        ReceiptRow r = PairText("dvt", pair[0], pair[1], "body");
                        r.Strong = pair.Length > 2 && pair[2] == "b";
                        Total(r);
                    }
                }

                // A slip replaces the payment block with a collection row and takes the
                // delivery-slip title, overriding the title set in Header. Otherwise an
                // app-collected order gets a strong "paid by" note, but only on a sale.
                if (o.Slip)
                {
                    SlipTail();
                    m.Header.Title = W("dlv_slip");
                }
                else if (s.Order != null && s.Order.AppCollects && !isVoid && !isReturn)
                {
                    ReceiptRow note = Text("dlv_paid_by",
                        F("dlv_paid_by", Blank(o.ChannelName) ? s.Order.Channel : o.ChannelName),
                        "body");
                    note.Strong = true;
                    Total(note);
                }
                // The footer comes last because it does not depend on the rows above it.
                Footer();
                return m;
            }

            // ------------------------------------------------- header
            void Header()
            {
                m.Header.Logo = shop.Logo;
                m.Header.Shop = shop.Name ?? "";
                // The shop header is split into lines on CRLF, CR or LF.
                m.Header.Lines = Split(shop.Header);
                if (desktop)
                {
                    // An invoice takes the country's invoice title. Otherwise the VAT receipt
                    // title is used only when the country defines one, the shop has a tax number
                    // and the sale is neither a return nor a void. In every other case the title
                    // is "".
                    m.Header.Title = invoice ?
                        c.Word(c.InvoiceTitle, "invoice_title", ar, w)
                        : c.VatReceiptTitle != null && !Blank(shop.TaxNumber) && !isReturn && !isVoid
                            ? c.VatReceiptTitle.Get(ar) : "";
                }
                else
                {
                    // On the cloud profile the title marks only returns and voids. The VAT title
                    // goes into Heading, and only for sales, so a receipt gets at most one of the
                    // two.
                    m.Header.Title = isReturn ? W("return_title")
                        : isVoid ? W("void_title") : "";
                    m.Header.Heading = VatInvoice && !isReturn && !isVoid
                        ? c.VatReceiptTitle.Get(ar) : "";
                }
            }

            /// <summary>
            /// True when the country has a VAT receipt title and the shop has a tax number. Both
            /// the cloud header and the cloud meta rows read it.
            /// </summary>
            bool VatInvoice
            {
                get
                {
                    return c.VatReceiptTitle != null && !Blank(shop.TaxNumber);
                }
            }

            /// <summary>
            /// " HH:mm" is always appended, so a custom DateFormat should hold only the date part.
            /// For example, "dd/MM/yyyy" becomes "dd/MM/yyyy HH:mm".
            /// </summary>
            string When()
            {
                string pattern = Blank(o.DateFormat) ? "yyyy-MM-dd" : o.DateFormat;
                return s.Time.ToString(pattern + " HH:mm", Fmt.Inv);
            }

            /// <summary>
            /// Desktop adds both the Arabic and the English note, with strong and tight applied
            /// only to the Arabic one. The cloud adds just the note for the receipt's language,
            /// with both flags applied. Desktop calls this with (false, true) and the cloud with
            /// (true, false).
            /// </summary>
            void ProvisionalNotes(bool strongFirst, bool tight)
            {
                bool desk = desktop;
                if (desk || ar)
                {
                    ReceiptRow first = Text("provisional_ar", W("provisional_ar"), "small");
                    first.Strong = strongFirst;
                    first.NoGap = tight;
                    Meta(first);
                }
                if (desk || !ar)
                {
                    ReceiptRow en = Text("provisional_en", W("provisional_en"), "small");
                    if (!desk)
                    {
                        en.Strong = strongFirst;
                        en.NoGap = tight;
                    }
                    Meta(en);
                }
            }
            void MetaDesktop()
            {
                // A real receipt number is labelled as an invoice or receipt number. A provisional
                // receipt shows its provisional string. With neither, the row is a test-print
                // label with an empty value.
                if (s.ReceiptNo > 0)
                    Meta(Pair("number", invoice ? W("invoice_no") : W("receipt_no"),
                        s.ReceiptNo.ToString(Fmt.Inv), "small"));
                else if (m.Provisional)
                    Meta(Pair("number", W("receipt_no"), s.Provisional, "small"));
                else Meta(Pair("number", W("test_print"), "", "small"));

                Meta(Pair("time", W("time"), When(), "small"));
                if (m.Provisional) ProvisionalNotes(false, true);
                if (!Blank(s.Cashier)) Meta(PairText("cashier", W("cashier"), s.Cashier, "small"));
                // A price level of "W" adds a wholesale marker.
                if (s.PriceLevel == "W") Meta(Text("wholesale", W("wholesale"), "small"));
                // Only invoices list the shop's tax id and the customer block here. The phone and
                // client tax number appear only when the customer's name does.
                if (invoice)
                {
                    if (!Blank(shop.TaxNumber))
                        Meta(Pair("vat_no", c.Word(c.TaxId, "tax_id", ar, w), shop.TaxNumber, "small"));
                    if (!Blank(s.CustomerName))
                    {
                        Meta(PairText("customer", W("customer"), s.CustomerName, "body"));
                        if (!Blank(o.CustomerPhone))
                            Meta(Pair("phone", W("phone"), o.CustomerPhone, "small"));
                        if (!Blank(o.CustomerTaxNo))
                            Meta(Pair("client_tax_no", W("client_tax_no"), o.CustomerTaxNo, "small"));
                    }
                }
                if (isVoid) Meta(Text("void", W("void_title"), "big"));
                if (isReturn)
                {
                    Meta(Text("return", W("return_title"), "big"));
                    // RefDisplay is read through Length, so the sale must supply a non-null
                    // string.
                    if (s.RefDisplay.Length > 0)
                        Meta(Text("return_of", F("return_of", s.RefDisplay), "small"));
                }
                if (!Blank(s.Table)) Meta(PairText("table", W("table"), s.Table, "body"));
                // Both profiles end their meta rows with the delivery rows and then the split
                // rows.
                DeliveryRows();
                SplitRows();
            }

            /// <summary>
            /// The "via" line joins the order type word with the channel and any external number.
            /// For example, type "delivery", channel "app" and ext "77" give W("dlv_type_delivery")
            /// + " · app #77". A "counter" channel is left out. Type, Channel and Ext are read
            /// through Length, so they must be non-null.
            /// </summary>
            void DeliveryRows()
            {
                OrderInfo order = s.Order;
                if (order == null) return;
                string via = order.Type.Length > 0 ? W("dlv_type_" + order.Type) : "";
                if (order.Channel.Length > 0 && order.Channel != "counter")
                {
                    string ch = Blank(o.ChannelName) ? order.Channel : o.ChannelName;
                    if (order.Ext.Length > 0) ch += " #" + order.Ext;
                    via = via.Length > 0 ? via + " · " + ch : ch;
                }
                if (via.Length > 0)
                {
                    ReceiptRow rowVia = Text("dlv_order", via, "body");
                    rowVia.Strong = true;
                    Meta(rowVia);
                }
                // Returns and voids stop after the via line, so they show no customer, due time,
                // phone or address.
                if (isVoid || isReturn) return;
                // The order's name is shown only when it differs from the sale's customer name, so
                // the same name is not printed twice.
                if (!Blank(order.Name) && order.Name != s.CustomerName)
                    Meta(PairText("dlv_customer", W("dlv_customer"), order.Name, "body"));
                if (order.Due != null)
                {
                    // DueText from the options overrides the computed text. Otherwise
                    // DeliveryPromises.Shown formats the due time with the "ar-EG" or "en-GB"
                    // locale.
                    string dueText = o.DueText;
                    if (dueText == null)
                        dueText = DeliveryPromises.Shown(
                            order.Due, null, ar ? "ar-EG" : "en-GB",
                            W("dlv_due_all_day"), W("dlv_due_until"));
                    ReceiptRow due = PairText("dlv_due", W("dlv_due"), dueText, "body");
                    due.Strong = true;
                    Meta(due);
                }
                if (!Blank(order.Phone))
                    Meta(Pair("dlv_phone", W("dlv_phone"), order.Phone, "body"));
                // Address, driver note and driver name appear only on delivery orders. The address
                // row also needs OneLine to return something non-empty.
                if (order.IsDelivery)
                {
                    string where = CustomerAddress.OneLine(order.AreaName, order.Address, order.Landmark);
                    if (where.Length > 0)
                        Meta(PairText("dlv_address", W("dlv_address"), where, "body"));
                    if (!Blank(order.DriverNote))
                        Meta(PairText("dlv_note", W("dlv_note"), order.DriverNote, "small"));
                    if (!Blank(order.DriverName))
                        Meta(PairText("dlv_driver", W("dlv_driver"), order.DriverName, "small"));
                }
            }

            // A driver gets THE COLLECTION, not a receipt trimmed by hand
            void SlipTail()
            {
                // Strip only the generic payment block, never what it stands for
                m.Totals.RemoveAll(r =>
                    r.Key == "tender" || r.Key == "paid" || r.Key == "change"
                    || r.Key == "cash" || r.Key == "card" || r.Key == "balance"
                    || r.Key == "client");
                // SlipTail runs after the totals and removes only the rows keyed tender, paid,
                // change, cash, card, balance and client; other totals stay. It then adds a rule
                // and one big, strong row: "paid by channel" when the app collects, otherwise the
                // amount to collect, which is s.Due with the currency.
                OrderInfo order = s.Order;
                ReceiptRow big;
                if (order != null && order.AppCollects)
                    big = Text("dlv_paid_by",
                        F("dlv_paid_by", Blank(o.ChannelName) ? order.Channel : o.ChannelName),
                        "big");
                else
                    big = Pair("dlv_collect", W("dlv_collect"), MoneyCur(s.Due), "big");
                big.Strong = true;
                Total(ReceiptRow.RuleOf("before_collect"));
                Total(big);
            }

            void SplitRows()
            {
                // A part passed in the options overrides the sale's own part number, count and
                // guest name. The part label appears only when there is more than one part and the
                // part number is positive; for example, No 2 Of 3 goes to BillSplit.PartLabel(2,
                // 3, ar).
                int partNo = o.Part != null ? o.Part.No : s.PartNo;
                int partOf = o.Part != null ? o.Part.Of : s.PartOf;
                if (partOf > 1 && partNo > 0)
                {
                    ReceiptRow part = Text("part",
                        BillSplit.PartLabel(partNo, partOf, ar), "body");
                    part.Strong = true;
                    Meta(part);
                }
                string guest = o.Part != null ? o.Part.GuestName : s.GuestName;
                if (!Blank(guest))
                    Meta(Pair("guest_name", W("customer"), guest, "body"));
                if (!Blank(s.SplitFrom))
                    Meta(Text("split_from", F("split_from", s.SplitFrom), "small"));
            }

            // The per-part rounding remainder makes the parts sum to the bill
            void PartAdjustRow()
            {
                // Reads the sale's own PartOf rather than the options' part. With two minor
                // digits, an adjustment of 0.01 prints as "+0.01" and -0.02 as "-0.02". The row
                // never appears when the options carry a part, because the totals methods return
                // before calling this.
                if (s.PartOf <= 1 || s.PartAdjust == 0) return;
                Total(Pair("part_adjust", W("part_adjust"),
                    (s.PartAdjust > 0 ? "+" : "-") + Money(Math.Abs(s.PartAdjust)),
                    "small"));
            }

            // The payment block a CUSTOMER paid (tenders stack), then what is left
            void PartRows()
            {
                // Called only when o.Part is set. What is left is the total minus earlier payments
                // minus this part, floored at 0: a total of 300 with 100 paid before and a 100
                // part leaves 100. Card parts show no paid or change rows. Cash paid 150 on a 100
                // part shows change 50, and the change is floored at 0.
                ReceiptPart fp = o.Part;
                Total(ReceiptRow.RuleOf("before_part"));
                ReceiptRow bigAmount = Pair("part_amount",
                    BillSplit.PartLabel(fp.No, fp.Of, ar), MoneyCur(fp.Amount), "big");
                bigAmount.Strong = true; Total(bigAmount);
                if (fp.PaidBefore > 0)
                    Total(Pair("part_before", W("part_before"), Money(fp.PaidBefore), "body"));
                decimal left = Math.Max(0, s.Total - fp.PaidBefore - fp.Amount);
                Total(Pair("part_left", W("part_left"), Money(left), "body"));
                Total(PairText("tender", W("tender"),
                    fp.Tender == "CARD" ? W("card") : W("cash"), "body"));
                if (fp.Paid > 0 && fp.Tender != "CARD")
                {
                    Total(Pair("paid", W("paid"), Money(fp.Paid), "body"));
                    Total(Pair("change", W("change"), Money(Math.Max(0, fp.Paid - fp.Amount)), "body"));
                }
            }

            void MetaCloud()
            {
                // The number row always shows DisplayNo, so there is no test-print label here.
                // Provisional notes come right after the number and before the time. The tax id
                // sits here in the meta, trimmed, whereas a non-invoice desktop receipt lists it
                // among the totals.
                Meta(Pair("number", W("receipt_no"), s.DisplayNo, "small"));
                if (m.Provisional) ProvisionalNotes(true, false);
                Meta(Pair("time", W("time"), When(), "small"));
                if (!Blank(s.Cashier)) Meta(PairText("cashier", W("cashier"), s.Cashier, "small"));
                if (!Blank(s.CustomerName)) Meta(PairText("customer", W("customer"), s.CustomerName, "small"));
                if (s.RefDisplay.Length > 0) Meta(Pair("of_receipt", W("of_receipt"), s.RefDisplay, "small"));
                if (!Blank(s.Table)) Meta(Text("table", TableText.Show(s.Table, ar), "small"));
                if (s.PriceLevel == "W") Meta(Text("wholesale", W("wholesale"), "small"));
                DeliveryRows();
                if (VatInvoice)
                    Meta(Pair("vat_no", c.Word(c.TaxId, "tax_id", ar, w),
                        shop.TaxNumber.Trim(), "small"));
                SplitRows();
            }

            void Lines()
            {
                // Each sale line becomes one item in sale order. After the loop, WeighReceipt may
                // reshape the finished items when it applies to this sale and shop.
                foreach (SaleLine ln in s.Lines)
                {
                    ReceiptItem x = new ReceiptItem();
                    decimal lineOff = ln.PromoOff;
                    // When a line has a promo amount, only its ManualDiscount part is shown as the
                    // line discount. Otherwise the whole Discount is shown.
                    decimal manual = lineOff != 0 ? ln.ManualDiscount : ln.Discount;
                    // A positive promo amount prints with "-", so a PromoOff of 5 gives "<promo
                    // names> -5.00" with two minor digits.
                    if (lineOff != 0)
                        x.Promo = Promotions.NamesOf(s, ln) + " "
                            + (lineOff > 0 ? "-" : "+") + Money(Math.Abs(lineOff));
                    if (desktop)
                    {
                        // Desktop returns show the quantity and total as absolute values. The
                        // cloud shows the quantity as absolute but the total signed, and its
                        // discount keeps its sign, while the desktop discount is absolute.
                        decimal qty = isReturn ? Math.Abs(ln.Qty) : ln.Qty;
                        decimal tot = isReturn ? Math.Abs(ln.Total) : ln.Total;
                        x.Name = ln.DisplayFor(ar);
                        x.Qty = Fmt.Qty(qty);
                        x.Unit = ln.Unit ?? "";
                        x.Price = Money(ln.Price);
                        x.Total = Money(tot);
                        string desc;
                        // A shop description per product id is attached only on desktop, and only
                        // when the id and the description are both non-blank.
                        if (shop.Descriptions != null && !Blank(ln.ProductId)
                            && shop.Descriptions.TryGetValue(ln.ProductId, out desc)
                            && !Blank(desc))
                            x.Description = desc;
                        if (manual != 0)
                        {
                            x.Discount = Money(Math.Abs(manual));
                            x.DiscountLabel = W("line_discount");
                        }
                    }
                    else
                    {
                        x.Name = ln.Name ?? "";
                        x.Modifiers = ln.Modifiers ?? "";
                        x.Qty = Fmt.Qty(Math.Abs(ln.Qty));
                        x.Unit = ln.Unit ?? "";
                        x.Price = Money(ln.Price);
                        x.Total = Money(ln.Total);
                        if (manual != 0)
                        {
                            x.Discount = Money(manual);
                            x.DiscountLabel = W("line_discount");
                        }
                    }
                    string alt;
                    // The alternate name is shown only when, after trimming, it differs from the
                    // line's Name. The comparison is with Name, not with the desktop DisplayFor
                    // name.
                    if (shop.AltNames != null && !Blank(ln.ProductId)
                        && shop.AltNames.TryGetValue(ln.ProductId, out alt) && !Blank(alt))
                    {
                        if (alt.Trim() != (ln.Name ?? "").Trim()) x.Alt = alt.Trim();
                    }
                    m.Lines.Add(x);
                }
                // Weighing stickers ride on their line (see WeighReceipt.cs)
                if (WeighReceipt.Applies(s, shop.Weigh))
                    WeighReceipt.Shape(s, m.Lines, shop.Weigh, desktop, isReturn, ar, w, Money);
            }

            string TaxLine(bool full)
            {
                // Desktop uses the full tax name and the cloud the short one. For example, 14 on
                // the cloud gives "<short name> 14%", and a desktop Arabic receipt ends with "٪".
                return c.Word(full ? c.TaxName : c.TaxShort,
                              full ? "tax_name" : "tax_short", ar, w)
                     + " " + Pct(s.VatPercent) + pctSign;
            }

            void TotalsDesktop()
            {
                // Returns show the total as a positive amount labelled as refunded.
                decimal amount = isReturn ? Math.Abs(s.Total) : s.Total;
                bool shownAddOns = s.Service != 0 || (s.VatAdded && s.Vat != 0);
                // On a sale with a discount, the subtotal is the sum of the line Gross values,
                // followed by the promo rows and the manual discount that PromoRows returns.
                // Without a discount, the subtotal is |Net|, and it appears only when service or
                // added VAT follows or the receipt is an invoice.
                if (s.TotalDiscount != 0 && !isReturn)
                {
                    decimal gross = 0;
                    foreach (SaleLine ln in s.Lines) gross += ln.Gross;
                    Total(Pair("subtotal", W("subtotal"), Money(gross), "body"));
                    decimal pFlat = PromoRows(false);
                    if (pFlat != 0)
                        Total(Pair("discount", W("discount"), "-" + Money(Math.Abs(pFlat)), "body"));
                }
                else if (shownAddOns || invoice)
                    Total(Pair("subtotal", W("subtotal"), Money(Math.Abs(s.Net)), "body"));
                // Invoice only: "Net" must itself be followed by what it
                // excludes, or the bill does not foot.
                if (invoice && s.TotalDiscount != 0 && !isReturn)
                    Total(Pair("net", W("net"), Money(Math.Abs(s.Net)), "body"));
                // The service label carries its percentage through the "service" format word.
                if (s.Service != 0)
                    Total(Pair("service", F("service", Pct(s.ServicePercent)),
                              Money(Math.Abs(s.Service)), "body"));
                // VAT appears above the total only when it was added on top. Included VAT is shown
                // after the total as a small row.
                if (s.VatAdded && s.Vat != 0)
                    Total(Pair("vat", TaxLine(true), Money(Math.Abs(s.Vat)), "body"));
                Total(Pair("total", isReturn ? W("refunded") : W("total"),
                          MoneyCur(amount), "big"));
                // An order split by part ends on what THIS guest paid
                if (o.Part != null) { PartRows(); return; }
                PartAdjustRow();
                // On desktop the amount due after points carries the currency; the cloud version
                // of this row does not.
                if (s.PointsPaid != 0 && !isVoid)
                {
                    Total(Pair("pts_paid",
                        F(isReturn ? "pts_back_value" : "pts_paid",
                            Loyalty.Pts(Math.Abs(s.PointsRedeemed))),
                        (isReturn ? "" : "-") + Money(Math.Abs(s.PointsPaid)), "body"));
                    Total(Pair("pts_due",
                        W(isReturn ? "pts_refund_money" : "pts_due"),
                        MoneyCur(Math.Abs(s.Due)), "body"));
                }
                // With VAT above 0, an invoice lists its tax id in the meta, so only non-invoices
                // add it here. At 0% VAT, the tax id still appears on a plain sale when the
                // country has a VAT title.
                if (s.VatPercent > 0)
                {
                    if (!s.VatAdded)
                    {
                        Total(Pair("vat", TaxLine(true), Money(Math.Abs(s.Vat)), "small"));
                        Total(Text("vat_included", c.Word(c.PricesIncludeTax,
                              "prices_include_tax", ar, w), "small"));
                    }
                    if (!Blank(shop.TaxNumber) && !invoice)
                        Total(Pair("vat_no", c.Word(c.TaxId, "tax_id", ar, w),
                              shop.TaxNumber, "small"));
                }
                else if (c.VatReceiptTitle != null && !Blank(shop.TaxNumber)
                         && !invoice && !isReturn && !isVoid)
                    Total(Pair("vat_no", c.Word(c.TaxId, "tax_id", ar, w),
                          shop.TaxNumber, "small"));
                // A return shows only how it was refunded. A split sale shows the cash and card
                // parts, with change when more was paid than was due.
                if (isReturn)
                {
                    string how = s.Tender == "CARD" ? W("card")
                               : s.Tender == "CREDIT" ? W("on_credit") : W("cash");
                    Total(PairText("tender", W("tender"), how, "body"));
                }
                else if (s.Tender == "SPLIT" && !isVoid)
                {
                    Total(Pair("cash", W("cash"), MoneyCur(s.PaidCash), "body"));
                    Total(Pair("card", W("card"), MoneyCur(s.PaidCard), "body"));
                    if (s.Paid > s.Due)
                        Total(Pair("change", W("change"), MoneyCur(s.Paid - s.Due), "body"));
                }
                // A named customer appears as "client" unless the sale is on credit, where the
                // credit row names them instead, or the sale is a void.
                if (s.Tender != "CREDIT" && !isVoid && !Blank(s.CustomerName))
                    Total(PairText("client", W("client"), s.CustomerName, "body"));
                if (!isReturn && s.Tender != "SPLIT")
                {
                    if (s.Tender == "CREDIT" && !isVoid)
                    {
                        Total(PairText("on_credit", W("on_credit"), s.CustomerName, "body"));
                        Total(Pair("balance", W("balance_owed"),
                              MoneyCur(s.CreditBalance), "body"));
                    }
                    else if (s.Tender == "CARD" && !isVoid)
                    {
                        Total(PairText("tender", W("tender"), W("card"), "body"));
                        Total(Pair("paid", W("paid"), MoneyCur(s.Due), "body"));
                    }
                    else if (s.Paid > 0 && !isVoid)
                    {
                        // Cash change here is Paid minus Due: paid 200 with 150 due gives 50.00
                        // with the currency.
                        Total(Pair("paid", W("paid"), MoneyCur(s.Paid), "body"));
                        Total(Pair("change", W("change"), MoneyCur(s.Paid - s.Due), "body"));
                    }
                }
                // Payment lines, then loyalty points, then stamps close the desktop totals.
                PayRows();
                PointsTail(false);
                StampsTail();
            }

            void TotalsCloud()
            {
                // A subtotal appears only when a discount, VAT, service or promotion row sits
                // between it and the total. The cloud keeps signs as they are, without taking
                // absolute values.
                if (s.Discount != 0 || s.Vat != 0 || s.Service != 0 || s.Promos.Count > 0)
                    Total(Pair("subtotal", W("subtotal"), Money(s.Subtotal), "body"));
                // The manual discount that PromoRows returns is not used here. The cloud shows
                // s.Discount on its own row instead.
                PromoRows(true);
                if (s.Discount != 0)
                    Total(Pair("discount", W("discount"), "-" + Money(Math.Abs(s.Discount)), "body"));
                if (s.Service != 0)
                    Total(Pair("service", W("service") + " " + Pct(s.ServicePercent) + "%",
                              Money(s.Service), "body"));
                // Included VAT keeps its amount and adds the "(vat_included)" word to the label.
                if (s.Vat != 0)
                    Total(Pair("vat", TaxLine(false)
                          + (s.VatAdded ? "" : " (" + W("vat_included") + ")"),
                          Money(s.Vat), "body"));
                Total(ReceiptRow.RuleOf("before_total"));
                Total(Pair("total", W("total"), MoneyCur(s.Total), "big"));
                if (o.Part != null) { PartRows(); return; }
                PartAdjustRow();
                if (s.PointsPaid != 0 && !isVoid)
                {
                    Total(Pair("pts_paid",
                        F(isReturn ? "pts_back_value" : "pts_paid",
                            Loyalty.Pts(Math.Abs(s.PointsRedeemed))),
                        (isReturn ? "" : "-") + Money(Math.Abs(s.PointsPaid)), "body"));
                    Total(Pair("pts_due",
                        W(isReturn ? "pts_refund_money" : "pts_due"),
                        Money(Math.Abs(s.Due)), "body"));
                }
                Total(ReceiptRow.RuleOf("before_tender"));
                // The tender word is always shown. Paid, change, split and balance rows follow
                // only for sales.
                string tender = s.Tender == "CARD" ? W("card")
                              : s.Tender == "CREDIT" ? W("credit")
                              : s.Tender == "SPLIT" ? W("split") : W("cash");
                Total(PairText("tender", W("tender"), tender, "body"));
                if (s.Kind == "SALE")
                {
                    if (s.Tender == "CASH")
                    {
                        Total(Pair("paid", W("paid"), Money(s.Paid), "body"));
                        // Change is floored at 0, so paying 100 on 120 due shows 0.
                        Total(Pair("change", W("change"),
                              Money(Math.Max(0, s.Paid - s.Due)), "body"));
                    }
                    if (s.Tender == "SPLIT")
                    {
                        Total(Pair("cash", W("cash"), Money(s.PaidCash), "body"));
                        Total(Pair("card", W("card"), Money(s.PaidCard), "body"));
                    }
                    if (s.Tender == "CREDIT")
                        Total(Pair("balance", W("balance_after"),
                              Money(s.CreditBalance), "body"));
                }
                PayRows();
                PointsTail(true);
                StampsTail();
            }

            void StampsTail()
            {
                ReceiptStamps st = o.Stamps;
                // Stamps are skipped on slips and when the label is blank. The reward line is
                // strong.
                if (st == null || o.Slip || Blank(st.Label)) return;
                Total(ReceiptRow.RuleOf("stamps_rule"));
                Total(Pair("stamps", st.Label, st.Value, "body"));
                if (!Blank(st.Reward))
                {
                    ReceiptRow rw = Text("stamp_reward", st.Reward, "body");
                    rw.Strong = true;
                    Total(rw);
                }
            }

            void PayRows()
            {
                // Rows from PaymentLines are appended unchanged, in the order returned.
                foreach (ReceiptRow pr in PaymentLines.Rows(s, w, shop.PayRef))
                    Total(pr);
            }

            /// <summary>
            /// Promotions with zero saving are skipped, a positive saving prints with "-", and a
            /// blank name falls back to the promotion id. The return value is the sale's manual
            /// discount, which the desktop totals print as the flat discount row.
            /// </summary>
            decimal PromoRows(bool cloud)
            {
                foreach (PromoHit h in s.Promos)
                {
                    if (h.Saving == 0) continue;
                    string sv = (h.Saving > 0 ? "-" : "+") + Money(Math.Abs(h.Saving));
                    Total(PairText("promo", Blank(h.Name) ? h.Id : h.Name, sv, "body"));
                }
                return s.ManualDiscount;
            }

            void PointsTail(bool cloud)
            {
                // Points rows need a customer id and either points activity or a positive balance.
                // On a sale, redeemed points show "-" and earned points "+". Any other kind
                // reverses both as absolute values: earned points are taken back and redeemed
                // points returned.
                if (Blank(s.CustomerId) || (!s.HasPoints && s.PointsBalance <= 0)) return;
                Total(ReceiptRow.RuleOf("points"));
                if (s.Kind == "SALE")
                {
                    if (s.PointsRedeemed > 0)
                        Total(Pair("pts_redeemed", W("pts_redeemed"),
                              "-" + Loyalty.Pts(s.PointsRedeemed), "body"));
                    if (s.PointsEarned > 0)
                        Total(Pair("pts_earned", W("pts_earned"),
                              "+" + Loyalty.Pts(s.PointsEarned), "body"));
                }
                else
                {
                    if (s.PointsEarned != 0)
                        Total(Pair("pts_taken", W("pts_taken"),
                              "-" + Loyalty.Pts(Math.Abs(s.PointsEarned)), "body"));
                    if (s.PointsRedeemed != 0)
                        Total(Pair("pts_back", W("pts_back"),
                              "+" + Loyalty.Pts(Math.Abs(s.PointsRedeemed)), "body"));
                }
                // The cloud prints the bare balance, while desktop wraps it in the "pts_n" format.
                Total(Pair("pts_balance", W("pts_balance"),
                    cloud ? Loyalty.Pts(s.PointsBalance)
                          : F("pts_n", Loyalty.Pts(s.PointsBalance)), "body"));
            }

            // ------------------------------------------------- footer
            void Footer()
            {
                if (desktop)
                {
                    // The e-receipt id is cut to 16 characters and upper-cased, so a 20-character
                    // id keeps its first 16. An empty id leaves EtaId null.
                    if (!Blank(o.EtaLink))
                    {
                        m.Footer.EtaLink = o.EtaLink;
                        m.Footer.EtaLabel = c.Word(c.EReceipt, "ereceipt", ar, w);
                        string eid = o.EtaId ?? "";
                        m.Footer.EtaId = eid.Length > 0
                            ? (eid.Length > 16 ? eid.Substring(0, 16) : eid).ToUpperInvariant()
                            : null;
                    }
                    // The pay QR appears only on non-invoice sales, and the buyer's signature line
                    // only on invoices.
                    if (!invoice && s.Kind == "SALE" && shop.PayQrLabel != null)
                        m.Footer.PayQrLabel = shop.PayQrLabel;
                    if (invoice) m.Footer.Signature = W("sign_buyer");
                    m.Footer.Lines = Split(shop.Footer);
                    Review();
                }
                else
                {
                    m.Footer.Lines = Split(shop.Footer);
                    // The cloud footer adds the stamp link unless this is a slip, then the review,
                    // the thanks line and the copy word.
                    if (o.Stamps != null && !o.Slip && !Blank(o.Stamps.Link))
                    {
                        m.Footer.StampLink = o.Stamps.Link;
                        m.Footer.StampLabel = o.Stamps.LinkLabel ?? "";
                    }
                    Review();
                    m.Footer.Thanks = W("thanks");
                    m.CopyWord = W("copy");
                }
            }

            // The last lines a customer reads — a shop that asks for a
            // review on the copy in the customer's hand gets one.
            void Review()
            {
                // The review link is set only for sales that are not slips and whose review link
                // is non-blank.
                if (o.Review == null || Blank(o.Review.Link) || o.Slip
                    || s.Kind != "SALE")
                    return;
                m.Footer.ReviewLink = o.Review.Link;
                m.Footer.ReviewLabel = o.Review.Label ?? "";
            }

            static List<string> Split(string text)
            {
                List<string> lines = new List<string>();
                if (Blank(text)) return lines;
                // CRLF is turned into LF before lone CR, so "A\r\nB\n" gives "A", "B" and a
                // trailing "". Blank lines inside the text are kept, and blank text gives an empty
                // list.
                foreach (string ln in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                    lines.Add(ln);
                return lines;
            }
        }

    }
}
