/*
 * Turns a sale, or one caller-supplied amount, into an e-receipt JSON document in EGP with header,
 * document type, seller, buyer, item lines, totals and tax totals. Build and BuildLine both
 * assemble a tree of OrderedJson nodes whose insertion order is the output order. They then remove
 * the header uuid, flatten the tree through Canon into a quoted key/value string, and hash it with
 * Sha256Hex; the digest becomes the uuid, goes back at header position 2, and the tree is written
 * with WriteJson. Amounts pass through Num, so the JSON and the hashed text print the same
 * five-decimal form. UuidLine and ShareLink format the finished document's uuid, issue time and
 * total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    // يبني مستند الإيصال الإلكتروني للفاتورة: مفاتيح JSON بحروف «كبيرة» عند الترتيب فقط (البناء يستعمل
    // المفاتيح بحالتها)، القيم الرقمية بخمس خانات عشرية، والبصمة SHA-256 فوق النص الصوري (canonical)
    // الخاص بجذر الوثيقة.
    public static class EtaReceipt
    {
        /// <summary>
        /// Rounds to five decimals with Math.Round's default banker's rounding and drops trailing
        /// zeros with an invariant dot: 12.345678 becomes "12.34568", 5.10000 becomes "5.1", and
        /// 0.000005 rounds to even and prints "0".
        /// </summary>
        public static string Num(decimal d)
        {
            return Math.Round(d, 5).ToString("0.#####", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A JSON object kept as a list of pairs so keys come out in insertion order, which both
        /// the written JSON and the hashed text depend on; Add returns the node for chaining and
        /// does not reject duplicate keys, and Get returns the first match or null.
        /// </summary>
        sealed class OrderedJson
        {
            /// <summary>
            /// Items is public so Build can remove the uuid pair and insert it back at a fixed
            /// index.
            /// </summary>
            public List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();
            public OrderedJson Add(string k, object v) { Items.Add(new KeyValuePair<string, object>(k, v)); return this; }
            public object Get(string k) { foreach (var kv in Items) if (kv.Key == k) return kv.Value; return null; }
        }
        // الكتابة الصحيحة (مفاتيح بحالتها)
        static void WriteJson(StringBuilder sb, object v)
        {
            // A null value is written as an empty string literal rather than JSON null, the same
            // empty value Canon hashes for null.
            if (v == null) { sb.Append("\"\""); return; }
            var j = v as OrderedJson;
            if (j != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (var kv in j.Items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Keys are written with their stored casing, e.g. "dateTimeIssued", unlike the
                    // upper-cased keys in the hashed text.
                    sb.Append(Json.Quote(kv.Key)).Append(':');
                    WriteJson(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            var list = v as List<object>;
            if (list != null)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    WriteJson(sb, list[i]);
                }
                sb.Append(']');
                return;
            }
            // Decimals go out unquoted through Num and ints unquoted in invariant form; every
            // other value, strings included, is quoted from its ToString.
            if (v is decimal) { sb.Append(Num((decimal)v)); return; }
            if (v is int) { sb.Append(((int)v).ToString(CultureInfo.InvariantCulture)); return; }
            sb.Append(Json.Quote(v.ToString()));
        }
        // نص البصمة: كل حقل عارٍ عن الأقواس — المفاتيح بالحروف «الكبيرة» ومغلَّفة بعلامتي تنصيص، وكل قيمة
        // مغلَّفة بعلامتي تنصيص بدون فاصل بينها، والمصفوفات: المفتاح مرة ثم عناصرها كل عنصر بمفتاحه.
        // القِيَم نفسها بحالتها الأصلية.
        static void Canon(StringBuilder sb, string key, object v)
        {
            var j = v as OrderedJson;
            var list = v as List<object>;
            // The root call passes a null key, so the outer object contributes only its fields; a
            // nested object such as seller first emits "SELLER" and then its own pairs.
            if (j != null)
            {
                if (key != null) sb.Append('"').Append(key.ToUpperInvariant()).Append('"');
                foreach (var kv in j.Items) Canon(sb, kv.Key, kv.Value);
            }
            else if (list != null)
            {
                // A list emits its key once and then each element under the same key: two item
                // lines give "ITEMDATA", then "ITEMDATA" with the first line's fields, then
                // "ITEMDATA" with the second's; an empty list leaves only the key.
                sb.Append('"').Append(key.ToUpperInvariant()).Append('"');
                foreach (var e in list) Canon(sb, key, e);
            }
            else
            {
                if (key != null) sb.Append('"').Append(key.ToUpperInvariant()).Append('"');
                // Scalars use the same text WriteJson prints, so a receiptNumber of "15" yields
                // "RECEIPTNUMBER""15" and a null value becomes an empty quoted pair.
                string vs = v == null ? "" : v is decimal ? Num((decimal)v) : v is int ? ((int)v).ToString(CultureInfo.InvariantCulture) : v.ToString();
                sb.Append('"').Append(vs).Append('"');
            }
        }
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, two per byte;
        /// Build uses this string directly as the document uuid.
        /// </summary>
        static string Sha256Hex(string s)
        {
            var sha = new SHA256Managed();
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
            var sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        // نوع كود الصنف/الخدمة — كود GS1 عالمي (باركود) وإلا «كود داخلي للهيئة»
        public static string CodeType(string code)
        {
            // Null counts as empty. Only 8 to 14 ASCII digits count as GS1: "6221234567890" (13
            // digits) is GS1, while "EG-123-5" or a 7-digit code is EGS.
            string t = (code ?? "").Trim();
            return t.Length >= 8 && t.Length <= 14 && Regex.IsMatch(t, "^[0-9]+$") ? "GS1" : "EGS";
        }
        // رقم التسجيل الضريبي للبائع
        public static string Rin(ISettings st)
        {
            // eta_rin is read first with vat_number as the default passed to Get, and the result
            // is trimmed; the seller block in Build and BuildLine reads the same pair of settings.
            return st.Get("eta_rin", st.Get("vat_number", "")).Trim();
        }
        public static string ItemCode(Product p, ISettings st)
        {
            string code = (p.EtaCode ?? "").Trim();
            // A product without its own code gets one built from the seller RIN and its id, e.g.
            // "EG-" + RIN + "-42" for product 42.
            return code.Length > 0 ? code : "EG-" + Rin(st) + "-" + p.Id;
        }
        static string UnitType(Product p)
        {
            // A null product gives an empty unit and so "EA"; Arabic unit names match exactly,
            // Latin ones ignore case, and any other unit is "EA".
            string u = (p != null ? p.Unit : "").Trim();
            if (u == "كجم" || u.ToLowerInvariant() == "kg") return "KGM";
            if (u == "جم" || u.ToLowerInvariant() == "g") return "GRM";
            if (u == "لتر" || u.ToLowerInvariant() == "l") return "LTR";
            if (u == "متر" || u.ToLowerInvariant() == "m") return "M";
            return "EA";
        }
        public static string ReceiptType(ISettings st, bool isReturn)
        {
            // The setting is upper-cased and anything other than SR, SC or SS becomes S, so "sr"
            // gives SR and "X" gives S.
            string t = st.Get("eta_receipt_type", "S").Trim().ToUpperInvariant();
            if (t != "SR" && t != "SC" && t != "SS") t = "S";
            if (!isReturn) return t;
            // المرتجع يستعمل الزوج: S/R · SR/RR · SC/RC · SS/RS
            return t == "S" ? "R" : "R" + t.Substring(1);
        }
        public static string ServiceCode(ISettings st)
        {
            string c = st.Get("eta_service_code", "").Trim();
            // Without an eta_service_code setting the code is built as "EG-" + RIN + "-SERVICE".
            return c.Length > 0 ? c : "EG-" + Rin(st) + "-SERVICE";
        }
        public static DateTime IssuedUtc(Sale s)
        {
            // الختم محلي بتوقيت المحل — يُحوَّل إلى UTC عبر الختم الأصلي (لا تحويل مزدوج)
            DateTimeOffset at;
            // The stamp's offset-bearing time is used only when the stamp exists, parses, and its
            // local form equals the sale's Time; otherwise Time itself is converted with
            // ToUniversalTime.
            return s.Stamp != null && s.Stamp.TryAt(out at) && Stamps.Local(at) == s.Time
                ? at.UtcDateTime : s.Time.ToUniversalTime();
        }

        public static EtaDocument Build(Sale s, ISettings st, List<Product> products, Customer c,
                                        string previousUuid, string referenceUuid)
        {
            // Every kind other than "SALE", "VOID" included, is treated as a return: it gets the
            // return receipt type and a referenceUUID in the header.
            bool isReturn = s.Kind != "SALE";
            decimal rate = s.VatPercent;
            // tax is true only when a rate applies and VAT was not added on top, so stored prices
            // include VAT and are divided by basef; with VatAdded, basef stays 1 and VAT is still
            // computed on the net whenever rate > 0.
            bool tax = rate > 0 && !s.VatAdded;
            DateTime utc = IssuedUtc(s);
            // Second precision with a literal Z; this string is hashed as part of the header and
            // returned as Issued.
            string issued = utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            // الأسطر مخزنة شاملة الضريبة إن لم تُضف تلقائيًا — السعر المعروض يُستخرج
            decimal basef = tax ? 1 + rate / 100 : 1;

            decimal totalSales = 0, totalDiscount = 0, vatTotal = 0;
            var lines = new List<object>();
            decimal linesGross = 0;
            // The absolute gross of all lines is the weight base for spreading the order discount,
            // so negative return amounts are handled as positive magnitudes.
            foreach (var ln in s.Lines) linesGross += Math.Abs(ln.Gross);
            decimal disc = Math.Abs(s.Discount);
            foreach (var ln in s.Lines)
            {
                Product p = ProductRules.FindById(products, ln.ProductId);
                decimal qty = Math.Abs(ln.Qty);
                // Example at 14% with VAT included (basef 1.14): price 114 and qty 2 give unitNet
                // 100 and sales 200; a line discount of 11.4 becomes 10; an order discount of 57
                // on a single line of gross 228 adds 57·228/228/1.14 = 50, so lineDisc 60, net
                // 140, VAT 19.6, total 159.6.
                decimal unitNet = Math.Round(ln.Price / basef, 5);
                decimal sales = Math.Round(unitNet * qty, 5);
                decimal lineDisc = Math.Round(Math.Abs(ln.Discount) / basef, 5);
                // حصة الخصم العام تُوزَّع على الأسطر بميزان الإجمالي نفسه (قسمة واحدة — بلا تضخيم)
                if (linesGross > 0 && disc > 0)
                    lineDisc += Math.Round(disc * Math.Abs(ln.Gross) / linesGross / basef, 5);
                decimal net = Math.Round(sales - lineDisc, 5);
                // Each line's VAT is rounded on its own; vatTotal is the sum of these rounded
                // amounts.
                decimal v = rate > 0 ? Math.Round(net * rate / 100, 5) : 0;
                var li = new OrderedJson();
                // itemType is judged on the product's own EtaCode, so a product without one is EGS
                // while itemCode carries the built fallback; an unknown product id gets a fallback
                // built from the line's ProductId.
                li.Add("internalCode", ln.ProductId).Add("description", ln.Display)
                  .Add("itemType", p != null ? CodeType(p.EtaCode) : "EGS")
                  .Add("itemCode", p != null ? ItemCode(p, st) : "EG-" + Rin(st) + "-" + ln.ProductId)
                  .Add("unitType", UnitType(p)).Add("quantity", qty).Add("unitPrice", unitNet)
                  // الصافي = المبيعات − الخصم؛ الخصم مُضاف إلى الأسطر أعلاه فيطابق الصافي إجمالي الإيصال.
                  .Add("netSale", net).Add("totalSale", sales).Add("total", net + v)
                  .Add("commercialDiscountData", lineDisc > 0 ? new List<object> { new OrderedJson().Add("amount", lineDisc).Add("description", "discount") } : new List<object>())
                  .Add("itemDiscountData", new List<object>()).Add("valueDifference", 0m);
                var tl = new List<object>();
                // A line carries one T1/V009 tax entry only when rate > 0; at zero rate the list
                // stays empty and v is 0.
                if (rate > 0) tl.Add(new OrderedJson().Add("taxType", "T1").Add("amount", v).Add("subType", "V009").Add("rate", rate));
                li.Add("taxableItems", tl);
                lines.Add(li);
                totalSales += sales; totalDiscount += lineDisc; vatTotal += v;
            }
            // The service charge is de-taxed with the same basef, takes no discount, and becomes
            // one extra line of quantity 1 described by the r_service text with the service
            // percent.
            decimal sv = Math.Round(Math.Abs(s.Service) / basef, 5);
            if (sv > 0)
            {
                decimal v = rate > 0 ? Math.Round(sv * rate / 100, 5) : 0;
                var li = new OrderedJson();
                li.Add("internalCode", "SERVICE").Add("description", L.T("r_service", Fmt.Qty(s.ServicePercent)))
                  .Add("itemType", CodeType(ServiceCode(st))).Add("itemCode", ServiceCode(st))
                  .Add("unitType", "EA").Add("quantity", 1m).Add("unitPrice", sv).Add("netSale", sv).Add("totalSale", sv).Add("total", sv + v)
                  .Add("commercialDiscountData", new List<object>()).Add("itemDiscountData", new List<object>()).Add("valueDifference", 0m);
                var tl = new List<object>();
                if (rate > 0) tl.Add(new OrderedJson().Add("taxType", "T1").Add("amount", v).Add("subType", "V009").Add("rate", rate));
                li.Add("taxableItems", tl);
                lines.Add(li);
                totalSales += sv; vatTotal += v;
            }
            // Header net is total sales minus total discount and total is net plus summed VAT,
            // each rounded again; the single-line example gives totalSales 200, discount 60, net
            // 140, VAT 19.6, total 159.6.
            decimal net2 = Math.Round(totalSales - totalDiscount, 5);
            vatTotal = Math.Round(vatTotal, 5);
            decimal total = Math.Round(net2 + vatTotal, 5);
            // Missing chain uuids become empty strings, which both Canon and WriteJson emit as
            // empty values.
            string prev = previousUuid ?? "", refU = referenceUuid ?? "";
            var header = new OrderedJson();
            // A VOID sale's number gets "-V" appended, e.g. 15 becomes "15-V".
            header.Add("dateTimeIssued", issued).Add("receiptNumber", s.ReceiptNo.ToString(CultureInfo.InvariantCulture) + (s.Kind == "VOID" ? "-V" : ""))
                  .Add("uuid", "").Add("previousUUID", prev);
            // referenceUUID exists only for returns, so the header's key list, and with it the
            // hashed text, differs between sales and returns.
            if (isReturn) header.Add("referenceUUID", refU);
            header.Add("referenceOldUUID", "").Add("currency", "EGP").Add("exchangeRate", 0m)
                  .Add("sOrderNameCode", "").Add("orderdeliveryMode", "").Add("grossWeight", 0m).Add("netWeight", 0m);
            var doc = new OrderedJson();
            doc.Add("header", header);
            doc.Add("documentType", new OrderedJson().Add("receiptType", ReceiptType(st, isReturn)).Add("typeVersion", "1.2"));
            doc.Add("seller", new OrderedJson()
                .Add("rin", st.Get("eta_rin", st.Get("vat_number", "")).Trim())
                .Add("companyTradeName", st.Get("eta_name", st.Get("shop_name", "")).Trim())
                .Add("branchCode", st.Get("eta_branch", "0").Trim())
                .Add("branchAddress", new OrderedJson().Add("country", "EG").Add("governate", st.Get("eta_gov", "").Trim())
                    .Add("regionCity", st.Get("eta_city", "").Trim()).Add("street", st.Get("eta_street", "").Trim())
                    .Add("buildingNumber", st.Get("eta_building", "").Trim()))
                .Add("deviceSerialNumber", st.Get("eta_pos_serial", "").Trim())
                .Add("syndicateLicenseNumber", "").Add("activityCode", st.Get("eta_activity", "").Trim()));
            // A customer with a non-blank tax number makes the buyer type B with that number as
            // id; otherwise type P with an empty id, and the name falls back to the sale's
            // CustomerName when no customer is given.
            bool b2 = c != null && !Fmt.IsBlank(c.TaxNo);
            doc.Add("buyer", new OrderedJson().Add("type", b2 ? "B" : "P").Add("id", b2 ? c.TaxNo.Trim() : "")
                .Add("name", c != null ? c.Name : (s.CustomerName ?? ""))
                .Add("mobileNumber", c != null ? c.Phone : "").Add("paymentNumber", ""));
            doc.Add("itemData", lines);
            doc.Add("totalSales", totalSales).Add("totalCommercialDiscount", totalDiscount).Add("totalItemsDiscount", 0m)
               .Add("extraReceiptDiscountData", new List<object>()).Add("netAmount", net2).Add("feesAmount", 0m).Add("totalAmount", total);
            var taxT = new List<object>();
            if (rate > 0) taxT.Add(new OrderedJson().Add("taxType", "T1").Add("amount", vatTotal));
            doc.Add("taxTotals", taxT);
            // Tender CARD maps to V and any other tender to C.
            doc.Add("paymentMethod", s.Tender == "CARD" ? "V" : "C").Add("adjustment", 0m)
               .Add("contractor", new OrderedJson().Add("name", "").Add("amount", 0m).Add("rate", 0m)).Add("beneficiaryAmount", 0m);
            // البصمة: SHA-256 للنص الصوري لجذر الوثيقة (uuid مُستثنى)
            header.Items.RemoveAll(kv => kv.Key == "uuid");
            var canon = new StringBuilder();
            Canon(canon, null, doc);
            string uuid = Sha256Hex(canon.ToString());
            // Index 2 places uuid right after dateTimeIssued and receiptNumber in the written
            // JSON.
            header.Items.Insert(2, new KeyValuePair<string, object>("uuid", uuid));
            var d = new EtaDocument();
            var sb = new StringBuilder();
            WriteJson(sb, doc);
            // Total is the rounded header total, the figure UuidLine later prints.
            d.Json = sb.ToString(); d.Uuid = uuid; d.Issued = issued; d.Total = total;
            return d;
        }

        // وثيقة ببند واحد
        public static EtaDocument BuildLine(string receiptNumber, bool isReturn, DateTime utc, string internalCode,
                                            string description, string itemCode, decimal net, decimal vat, decimal rate,
                                            ISettings st, Customer c, string name, string phone, string paymentMethod,
                                            string previousUuid, string referenceUuid)
        {
            // Builds the same document shape for one quantity-1 line from amounts the caller has
            // already split into net and VAT; no de-taxing or discount happens here.
            string issued = utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            net = Math.Round(net, 5); vat = Math.Round(vat, 5);
            var li = new OrderedJson();
            li.Add("internalCode", internalCode).Add("description", description)
              .Add("itemType", CodeType(itemCode)).Add("itemCode", itemCode)
              .Add("unitType", "EA").Add("quantity", 1m).Add("unitPrice", net)
              .Add("netSale", net).Add("totalSale", net).Add("total", net + vat)
              .Add("commercialDiscountData", new List<object>()).Add("itemDiscountData", new List<object>()).Add("valueDifference", 0m);
            var tl = new List<object>();
            // rate only decides whether tax entries appear; vat itself always enters the line
            // total and totalAmount.
            if (rate > 0) tl.Add(new OrderedJson().Add("taxType", "T1").Add("amount", vat).Add("subType", "V009").Add("rate", rate));
            li.Add("taxableItems", tl);
            decimal total = Math.Round(net + vat, 5);
            var header = new OrderedJson();
            header.Add("dateTimeIssued", issued).Add("receiptNumber", receiptNumber ?? "").Add("uuid", "")
                  .Add("previousUUID", previousUuid ?? "");
            if (isReturn) header.Add("referenceUUID", referenceUuid ?? "");
            header.Add("referenceOldUUID", "").Add("currency", "EGP").Add("exchangeRate", 0m)
                  .Add("sOrderNameCode", "").Add("orderdeliveryMode", "").Add("grossWeight", 0m).Add("netWeight", 0m);
            var doc = new OrderedJson();
            doc.Add("header", header);
            doc.Add("documentType", new OrderedJson().Add("receiptType", ReceiptType(st, isReturn)).Add("typeVersion", "1.2"));
            doc.Add("seller", new OrderedJson()
                .Add("rin", st.Get("eta_rin", st.Get("vat_number", "")).Trim())
                .Add("companyTradeName", st.Get("eta_name", st.Get("shop_name", "")).Trim())
                .Add("branchCode", st.Get("eta_branch", "0").Trim())
                .Add("branchAddress", new OrderedJson().Add("country", "EG").Add("governate", st.Get("eta_gov", "").Trim())
                    .Add("regionCity", st.Get("eta_city", "").Trim()).Add("street", st.Get("eta_street", "").Trim())
                    .Add("buildingNumber", st.Get("eta_building", "").Trim()))
                .Add("deviceSerialNumber", st.Get("eta_pos_serial", "").Trim())
                .Add("syndicateLicenseNumber", "").Add("activityCode", st.Get("eta_activity", "").Trim()));
            bool b2 = c != null && !Fmt.IsBlank(c.TaxNo);
            // Unlike Build, a missing customer takes its mobile number from the phone argument.
            doc.Add("buyer", new OrderedJson().Add("type", b2 ? "B" : "P").Add("id", b2 ? c.TaxNo.Trim() : "")
                .Add("name", c != null ? c.Name : (name ?? "")).Add("mobileNumber", c != null ? c.Phone : (phone ?? ""))
                .Add("paymentNumber", ""));
            doc.Add("itemData", new List<object> { li });
            doc.Add("totalSales", net).Add("totalCommercialDiscount", 0m).Add("totalItemsDiscount", 0m)
               .Add("extraReceiptDiscountData", new List<object>()).Add("netAmount", net).Add("feesAmount", 0m).Add("totalAmount", total);
            var taxT = new List<object>();
            if (rate > 0) taxT.Add(new OrderedJson().Add("taxType", "T1").Add("amount", vat));
            doc.Add("taxTotals", taxT);
            // An empty or null payment method defaults to C; any other value is written as given.
            doc.Add("paymentMethod", string.IsNullOrEmpty(paymentMethod) ? "C" : paymentMethod)
               .Add("adjustment", 0m).Add("contractor", new OrderedJson().Add("name", "").Add("amount", 0m).Add("rate", 0m)).Add("beneficiaryAmount", 0m);
            // Same hash step as Build: uuid removed, canonical text hashed, digest reinserted at
            // index 2.
            header.Items.RemoveAll(kv => kv.Key == "uuid");
            var canon = new StringBuilder();
            Canon(canon, null, doc);
            string uuid = Sha256Hex(canon.ToString());
            header.Items.Insert(2, new KeyValuePair<string, object>("uuid", uuid));
            var d = new EtaDocument();
            var sb = new StringBuilder();
            WriteJson(sb, doc);
            d.Json = sb.ToString(); d.Uuid = uuid; d.Issued = issued; d.Total = total;
            return d;
        }

        // سطر «سجل البصمات»: رقم \t نوع \t uuid \t issued \t total
        public static string UuidLine(Sale s, EtaDocument d)
        {
            // One tab-separated, CRLF-terminated record per document, with the total printed
            // through Num so it matches the JSON amount.
            return s.ReceiptNo.ToString(CultureInfo.InvariantCulture) + "\t" + s.Kind + "\t" + d.Uuid + "\t" + d.Issued + "\t" + Num(d.Total) + "\r\n";
        }
        public static string ShareLink(string shareUrl, string uuid, string issued, string total, string rin)
        {
            // Parts are joined with no separator added before the uuid, so shareUrl is used
            // verbatim as the prefix; total is taken as already formatted text.
            return shareUrl + uuid + "/share/" + issued + "#Total:" + total + ",IssuerRIN:" + rin;
        }
    }
}
