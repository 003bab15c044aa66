/*
 * Describes what each import record holds and matches the column headers of an outside file to
 * those fields. Fields gives each kind's field list. BaseKey and BranchOf split a column key such
 * as "stock@rec_1" into a field and a branch, and LabelKey and Label turn that key into a caption.
 * FieldFor and Hits look headers up in a per-kind word index, which Words builds once under a lock
 * and caches. The index is filled in turn from the Synonyms table, the ImpSynonymsMlBn table and
 * the locale labels, and the first source to claim a word keeps it. ImpModes, ImpColumn and
 * ImpOptions carry the choices an operator makes for one import.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>One importable field on a record: its kind of value and whether a row is nothing without it.</summary>
    public sealed class ImpField
    {
        public ImpType Type;
        /// <summary>
        /// Set only on name for products, customers and suppliers, and on stock for the stock kind.
        /// Nothing in this file reads it.
        /// </summary>
        public bool Required;
        /// <summary>
        /// Set on stock and variant for products, on phone, address and note for contacts, and on
        /// stock for the stock kind. Nothing in this file reads it.
        /// </summary>
        public bool Many;
        /// <summary>
        /// Compared against BaseKey of a column key, so none of the keys listed in Fields carries
        /// an '@' suffix.
        /// </summary>
        public string Key = "";

        /// <summary>
        /// The defaults leave a field optional and single, and every entry in Fields sets the two
        /// flags by argument name.
        /// </summary>
        public ImpField(string key, ImpType type, bool required = false, bool many = false)
        {
            Key = key;
            Type = type;
            Required = required;
            Many = many;
        }
    }

    /// <summary>The four records an import can create or update.</summary>
    public static class ImpKinds
    {
        /// <summary>
        /// These strings are the kind identifiers, compared with ordinal equality everywhere below.
        /// An unlisted string gets no fields, no synonyms and an empty word index.
        /// </summary>
        public const string Products = "products";
        public const string Customers = "customers";
        public const string Suppliers = "suppliers";
        public const string Stock = "stock";
        /// <summary>
        /// Holds each kind once, and Known searches it in this order.
        /// </summary>
        public static readonly string[] All = { Products, Customers, Suppliers, Stock };

        /// <summary>
        /// Exact, case-sensitive match through Array.IndexOf: "stock" is known, while "Stock" is
        /// not.
        /// </summary>
        public static bool Known(string kind) => Array.IndexOf(All, kind) >= 0;

        /// <summary>The fields a record carries, in the order a column list is offered.</summary>
        public static List<ImpField> Fields(string kind)
        {
            // A new list is built on each call, so a caller may reorder or trim it without
            // affecting anyone else. An unknown kind gets the list back empty.
            var r = new List<ImpField>();
            switch (kind)
            {
                case Products:
                    // The name is the only product field a row must fill.
                    r.Add(new ImpField("name", ImpType.Text, required: true));
                    r.Add(new ImpField("altname", ImpType.Text));
                    r.Add(new ImpField("barcode", ImpType.Barcode));
                    r.Add(new ImpField("code", ImpType.Text));
                    r.Add(new ImpField("category", ImpType.Text));
                    r.Add(new ImpField("price", ImpType.Money));
                    r.Add(new ImpField("cost", ImpType.Money));
                    r.Add(new ImpField("price2", ImpType.Money));
                    r.Add(new ImpField("tax", ImpType.Percent));
                    r.Add(new ImpField("unit", ImpType.Text));
                    r.Add(new ImpField("byweight", ImpType.Bool));
                    r.Add(new ImpField("stock", ImpType.Qty, many: true));
                    r.Add(new ImpField("par", ImpType.Qty));
                    r.Add(new ImpField("expiry", ImpType.Date));
                    r.Add(new ImpField("lot", ImpType.Text));
                    r.Add(new ImpField("description", ImpType.Text));
                    r.Add(new ImpField("group", ImpType.Text));
                    r.Add(new ImpField("variant", ImpType.Text, many: true));
                    r.Add(new ImpField("active", ImpType.Bool));
                    break;
                // Customers and suppliers fall through to one shared field list. They differ only
                // in labels and in synonyms.
                case Customers:
                case Suppliers:
                    r.Add(new ImpField("name", ImpType.Text, required: true));
                    r.Add(new ImpField("phone", ImpType.Phone, many: true));
                    r.Add(new ImpField("email", ImpType.Email));
                    r.Add(new ImpField("balance", ImpType.Money));
                    r.Add(new ImpField("taxno", ImpType.Text));
                    r.Add(new ImpField("address", ImpType.Text, many: true));
                    r.Add(new ImpField("code", ImpType.Text));
                    r.Add(new ImpField("note", ImpType.Text, many: true));
                    break;
                // The stock kind can find a product by barcode, code or name, and none of these is
                // required. Only the quantity column is required.
                case Stock:
                    r.Add(new ImpField("barcode", ImpType.Barcode));
                    r.Add(new ImpField("code", ImpType.Text));
                    r.Add(new ImpField("name", ImpType.Text));
                    r.Add(new ImpField("stock", ImpType.Qty, required: true, many: true));
                    r.Add(new ImpField("cost", ImpType.Money));
                    r.Add(new ImpField("expiry", ImpType.Date));
                    r.Add(new ImpField("lot", ImpType.Text));
                    break;
            }
            return r;
        }

        public static ImpField Field(string kind, string key)
        {
            // The branch suffix is stripped first, so kind stock with key "stock@rec_1" finds the
            // stock field, with Required and Many both set.
            var k = BaseKey(key);
            // Rebuilds the whole field list on each call and scans it in order. Null comes back
            // for an unknown kind or an unknown key.
            foreach (var f in Fields(kind))
                if (f.Key == k)
                    return f;
            return null;
        }

        /// <summary>The label key two fields share. Suppliers owe the business, so their balance
        /// reads as a payable; the amount is the same figure either way.</summary>
        public static string LabelKey(string kind, string key)
        {
            // Works on the base key, so columns that differ only in branch share one label key:
            // "price@rec_1" gives "imp_f_price".
            var b = BaseKey(key);
            // Any kind other than suppliers takes the customer variant, including products and
            // stock if they ever pass "balance".
            if (b == "balance")
                return kind == Suppliers ? "imp_f_balance_s" : "imp_f_balance_c";
            // The name column of each contact file is captioned after that file ("supplier name",
            // "customer name").
            if (b == "name" && kind == Customers)
                return "imp_f_name_c";
            if (b == "name" && kind == Suppliers)
                return "imp_f_name_s";
            // Every other field, including the product and stock name, gets "imp_f_" followed by
            // its base key.
            return "imp_f_" + b;
        }

        /// <summary>The export label of one column in one locale; a branch name, when given,
        /// follows the label.</summary>
        public static string Label(string kind, string key, string locale, string branchName = null)
        {
            // The label key from LabelKey is resolved in the requested locale through ImpText.T.
            var l = ImpText.T(locale, LabelKey(kind, key));
            // A null or empty branch name yields the bare label. Otherwise " — " and the branch
            // name are appended, so label X and branch "North" give "X — North".
            return string.IsNullOrEmpty(branchName) ? l : l + " — " + branchName;
        }

        /// <summary>The part of a column key before a branch suffix: "stock@rec_1" is "stock"; a
        /// key with no suffix is itself.</summary>
        public static string BaseKey(string key)
        {
            // A null key yields "" rather than throwing, the same as a key that names no field.
            if (key == null)
                return "";
            // Only the first '@' splits the key: "a@b@c" has base "a", and a key that starts with
            // '@' has base "".
            var i = key.IndexOf('@');
            return i >= 0 ? key.Substring(0, i) : key;
        }

        /// <summary>The branch a column key names, or "" when it names none.</summary>
        public static string BranchOf(string key)
        {
            if (key == null)
                return "";
            var i = key.IndexOf('@');
            // Everything after the first '@' is the branch, so "a@b@c" gives "b@c", and a trailing
            // '@' as in "stock@" gives "", as if no branch were named.
            return i >= 0 ? key.Substring(i + 1) : "";
        }

        /// <summary>The canonical field a header names for one kind: the columns of another system
        /// by the words that system uses for them, in six languages. Null when no word matches.</summary>
        public static string FieldFor(string kind, string header)
        {
            string m;
            // The header goes through ProductIO.HeaderNorm, just as every indexed word did, so the
            // lookup matches whatever that normalisation makes equal. A hit is a base field key
            // with no branch suffix.
            if (!Words(kind).TryGetValue(ProductIO.HeaderNorm(header), out m))
                return null;
            return m;
        }

        /// <summary>How many distinct fields of this kind the cells of a row name.</summary>
        public static int Hits(string kind, string[] row)
        {
            // A null row scores 0 rather than throwing.
            if (row == null)
                return 0;
            // Counts distinct fields, not matching cells. Under products, the row "name", "item",
            // "price", "xyz" maps to name, name, price and nothing, so it scores 2.
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (var cell in row)
            {
                string f = FieldFor(kind, cell);
                if (f != null)
                    seen.Add(f);
            }
            return seen.Count;
        }

        /// <summary>An inverted index, built once per kind, so a file of thousands of rows does not
        /// look every word up anew; it also stops a rebuild of the whole table for every cell.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _words
            = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Guards _words during both the lookup and the build, so two threads that ask for a new
        /// kind at the same moment build its map once.
        /// </summary>
        private static readonly object _lock = new object();

        private static Dictionary<string, string> Words(string kind)
        {
            // The whole build runs inside the lock. A map is stored only when it is complete and
            // is never written afterwards, and every caller shares the returned map, so it must
            // not be changed.
            lock (_lock)
            {
                Dictionary<string, string> m;
                if (_words.TryGetValue(kind, out m))
                    return m;
                // Ordinal keys, so once HeaderNorm has run, matching is exact, with no
                // culture-aware folding.
                m = new Dictionary<string, string>(StringComparer.Ordinal);
                // The first source to claim a normalised word keeps it, and so does the first
                // entry within a source. The Synonyms table is indexed first, then the Malayalam
                // and Bengali table, then the locale labels.
                foreach (var pair in Synonyms(kind))
                    foreach (var w in pair.Value)
                    {
                        string n = ProductIO.HeaderNorm(w);
                        // Words that normalise to empty are dropped, so no key in the map is
                        // empty, and a header that normalises to empty never matches.
                        if (n.Length > 0 && !m.ContainsKey(n))
                            m[n] = pair.Key;
                    }
                foreach (var pair in ImpSynonymsMlBn.Of(kind))
                    foreach (var w in pair.Value)
                    {
                        string n = ProductIO.HeaderNorm(w);
                        if (n.Length > 0 && !m.ContainsKey(n))
                            m[n] = pair.Key;
                    }
                // Each field's own label in each locale that L lists is indexed last, so a header
                // equal to such a label is recognised even when no synonym lists it. A locale for
                // which L.For returns null is skipped.
                foreach (var f in Fields(kind))
                    foreach (var l in L.Locales)
                    {
                        var s = L.For(l);
                        if (s == null)
                            continue;
                        string w = ProductIO.HeaderNorm(s.Get(LabelKey(kind, f.Key)));
                        // The IsNullOrEmpty check keeps a missing or blank label from creating an
                        // empty key.
                        if (!string.IsNullOrEmpty(w) && !m.ContainsKey(w))
                            m[w] = f.Key;
                    }
                // Cached even when empty, so an unknown kind costs one build and lookups after
                // that. The labels in the map are those available at first use; later changes are
                // not picked up.
                _words[kind] = m;
                return m;
            }
        }

        /// <summary>
        /// Each entry pairs a base field key with the header words for it. Each field of the kind
        /// gets exactly one entry, and list order sets precedence when Words merges them.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string[]>> Synonyms(string kind)
        {
            var r = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string[]>>();
            switch (kind)
            {
                case Products:
                    r.Add(W("name", "name", "product", "product name", "item", "item name", "title",
                        "article name", "product title", "base_name", "الاسم", "اسم", "اسم الصنف",
                        "الصنف", "المنتج", "اسم المنتج", "البيان", "الصنف/البيان", "اسم السلعة",
                        "السلعة", "नाम", "उत्पाद", "उत्पाद का नाम", "आइटम", "आइटम का नाम",
                        "वस्तु", "सामान का नाम", "نام", "پروڈکٹ", "آئٹم", "آئٹم کا نام",
                        "مصنوعات", "اشیاء", "اشیا کا نام"));
                    r.Add(W("altname", "alt name", "alternative name", "second name", "other name",
                        "name 2", "name2", "name_localized", "name localized", "localized name",
                        "arabic name", "english name", "name arabic", "name english",
                        "الاسم البديل", "الاسم الثاني", "الاسم بالانجليزي", "الاسم الانجليزي",
                        "الاسم بالعربي", "الاسم العربي", "दूसरा नाम", "वैकल्पिक नाम",
                        "دوسرا نام", "متبادل نام"));
                    r.Add(W("barcode", "barcode", "barcodes", "bar code", "ean", "ean13", "ean 13",
                        "upc", "gtin", "barcode no", "barcode number", "الباركود", "باركود",
                        "رقم الباركود", "كود الباركود", "बारकोड", "بارکوڈ"));
                    // Headers are matched whole, not by their parts: under products, "article"
                    // names the code while "article name" names the name.
                    r.Add(W("code", "sku", "code", "item code", "product code", "internal reference",
                        "reference", "ref", "article", "article no", "item no", "item number",
                        "plu", "handle_sku",
                        "كود", "الكود", "كود الصنف", "رقم الصنف", "الرمز", "رمز الصنف", "كود المنتج",
                        "आइटम कोड", "कोड", "एसकेयू", "کوڈ", "آئٹم کوڈ"));
                    // This list includes "group" and "item group", so under products these headers
                    // go to category.
                    r.Add(W("category", "category", "categories", "product category", "group",
                        "item group", "department", "family", "section", "product_category",
                        "category_reference", "reporting category",
                        "القسم", "الفئة", "التصنيف", "المجموعة", "مجموعة الأصناف", "الصنف الرئيسي", "النوع",
                        "श्रेणी", "वर्ग", "विभाग", "زمرہ", "کیٹیگری", "شعبہ"));
                    r.Add(W("price", "price", "sell price", "selling price", "sale price",
                        "sales price", "retail price", "retail_price", "unit price", "rate",
                        "mrp", "default price", "sales price/rate", "price/rate", "regular price",
                        "list price",
                        "السعر", "سعر البيع", "البيع", "سعر", "سعر المستهلك", "سعر القطاعي",
                        "سعر التجزئة", "السعر للمستهلك", "سعر الوحدة",
                        "कीमत", "मूल्य", "बिक्री मूल्य", "दाम", "खुदरा मूल्य",
                        "قیمت", "قیمت فروخت", "ریٹیل قیمت"));
                    r.Add(W("cost", "cost", "cost price", "purchase price", "purchase cost",
                        "buy price", "buying price", "supply price", "supply_price",
                        "cost per item", "unit cost", "average cost", "avg cost",
                        "التكلفة", "التكلفه", "سعر الشراء", "سعر التكلفة", "الشراء", "تكلفة الوحدة",
                        "लागत", "खरीद मूल्य", "लागत मूल्य",
                        "لاگت", "قیمت خرید"));
                    r.Add(W("price2", "wholesale", "wholesale price", "trade price",
                        "سعر الجملة", "الجملة", "جملة",
                        "थोक मूल्य", "थोक",
                        "تھوک قیمت", "تھوک"));
                    r.Add(W("tax", "tax", "vat", "tax rate", "vat rate", "tax %", "vat %",
                        "tax percent",
                        "الضريبة", "ضريبة", "ضريبة القيمة المضافة", "نسبة الضريبة",
                        "कर", "टैक्स", "वैट",
                        "ٹیکس"));
                    r.Add(W("unit", "unit", "units", "uom", "unit of measure", "measure",
                        "usage unit", "unit type",
                        "الوحدة", "وحدة", "وحدة القياس",
                        "इकाई", "यूनिट",
                        "اکائی", "یونٹ"));
                    r.Add(W("byweight", "sold by weight", "by weight", "weighed",
                        "is_sold_by_weight", "weight item",
                        "بالوزن", "يباع بالوزن",
                        "वजन से", "وزن سے"));
                    r.Add(W("stock", "stock", "qty", "quantity", "on hand", "in stock",
                        "quantity on hand", "qty on hand", "current quantity",
                        "inventory quantity", "inventory", "opening stock", "opening qty",
                        "opening quantity", "available", "available quantity",
                        "stock qty", "balance qty",
                        "المخزون", "الكمية", "الرصيد", "الكمية المتاحة", "رصيد المخزون",
                        "رصيد افتتاحي", "الكمية الحالية", "عدد",
                        "स्टॉक", "मात्रा", "उपलब्ध",
                        "اسٹاک", "مقدار", "دستیاب"));
                    r.Add(W("par", "par", "max stock", "full stock", "par level", "maximum",
                        "الحد الكامل", "الحد الأقصى", "أقصى مخزون"));
                    r.Add(W("expiry", "expiry", "expiry date", "expires", "expiration",
                        "expiration date", "best before", "exp date", "exp",
                        "الصلاحية", "تاريخ الصلاحية", "انتهاء الصلاحية", "تاريخ الانتهاء",
                        "समाप्ति तिथि", "एक्सपायरी",
                        "میعاد", "تاریخ ختم", "ایکسپائری"));
                    r.Add(W("lot", "lot", "batch", "lot no", "lot number", "batch no",
                        "batch number",
                        "التشغيلة", "رقم التشغيلة", "اللوط", "رقم اللوط", "الدفعة",
                        "बैच", "लॉट",
                        "بیچ", "لاٹ"));
                    r.Add(W("description", "description", "details", "sales description",
                        "long description",
                        "الوصف", "التفاصيل",
                        "विवरण",
                        "تفصیل"));
                    // The header "group" is not in this list and was already claimed by category,
                    // so it never reaches this field through synonyms.
                    r.Add(W("group", "handle", "url handle", "parent", "parent name", "parent sku",
                        "master", "item group name", "product group",
                        "الصنف الأصلي", "الصنف الأم", "المنتج الأصلي"));
                    r.Add(W("variant", "variant", "variation", "variation name", "variant name",
                        "option", "option value", "option 1 value", "option1 value", "size",
                        "colour", "color",
                        "المتغير", "المقاس", "اللون", "الحجم",
                        "वेरिएंट", "साइज",
                        "ویریئنٹ", "سائز"));
                    r.Add(W("active", "active", "available for sale", "enabled", "visible", "status",
                        "ظاهر", "نشط", "فعال", "مفعل",
                        "सक्रिय", "فعال کریں"));
                    break;
                case Customers:
                case Suppliers:
                {
                    // The words for the party itself are picked by kind, so "supplier name" is
                    // indexed only for suppliers and "customer name" only for customers.
                    bool sup = kind == Suppliers;
                    r.Add(W("name", "name", "full name", "display name", "contact name", "contact",
                        "company", "company name", "business name",
                        sup ? "supplier" : "customer",
                        sup ? "supplier name" : "customer name", sup ? "vendor" : "client",
                        sup ? "vendor name" : "client name",
                        "الاسم", "اسم", sup ? "المورد" : "العميل",
                        sup ? "اسم المورد" : "اسم العميل", sup ? "الشركة" : "الزبون",
                        sup ? "اسم الشركة" : "اسم الزبون",
                        "नाम", sup ? "आपूर्तिकर्ता" : "ग्राहक", sup ? "सप्लायर" : "ग्राहक का नाम",
                        sup ? "आपूर्तिकर्ता का नाम" : "कस्टमर",
                        "نام", sup ? "سپلائر" : "گاہک", sup ? "سپلائر کا نام" : "گاہک کا نام",
                        sup ? "فراہم کنندہ" : "کسٹمر"));
                    r.Add(W("phone", "phone", "mobile", "tel", "telephone", "phone number",
                        "mobile number", "mobile no", "cell", "whatsapp", "contact number",
                        "phone no",
                        "التليفون", "تليفون", "الموبايل", "موبايل", "الهاتف", "هاتف",
                        "رقم الهاتف", "رقم الموبايل", "رقم التليفون", "جوال", "الجوال",
                        "رقم الجوال", "واتساب",
                        "फ़ोन", "फोन", "मोबाइल", "फोन नंबर", "मोबाइल नंबर",
                        "فون", "موبائل", "فون نمبر", "موبائل نمبر"));
                    r.Add(W("email", "email", "e-mail", "email address", "emailid", "mail",
                        "البريد", "البريد الإلكتروني", "البريد الالكتروني", "الإيميل", "ايميل",
                        "ईमेल",
                        "ای میل"));
                    // The balance words differ by side: suppliers add payable words such as "we
                    // owe", and customers add receivable words such as "owes" and "debt". Shared
                    // words such as "opening balance" map to balance for both.
                    r.Add(sup
                        ? W("balance", "balance", "opening balance", "amount due", "due", "payable",
                            "payables", "owed", "we owe", "outstanding", "closing balance",
                            "الرصيد", "الرصيد الافتتاحي", "المستحق", "المستحق له", "له",
                            "الباقي له", "مديونية", "بقایا", "واجب الادا",
                            "बकाया", "शेष", "देय")
                        : W("balance", "balance", "opening balance", "amount due", "due",
                            "receivable", "outstanding", "owed", "owes", "debt", "credit balance",
                            "closing balance",
                            "الرصيد", "الرصيد الافتتاحي", "المديونية", "المستحق",
                            "المستحق عليه", "عليه", "الآجل", "الاجل", "الباقي عليه", "بقایا",
                            "واجب الادا", "बकाया", "शेष", "उधार"));
                    r.Add(W("taxno", "tax number", "tax id", "tax no", "trn", "vat number", "vat no",
                        "tax registration number", "tax identification number",
                        "الرقم الضريبي", "رقم التسجيل الضريبي", "البطاقة الضريبية", "رقم ضريبي",
                        "कर संख्या", "टैक्स नंबर", "ٹیکس نمبر"));
                    r.Add(W("address", "address", "street", "city", "area", "location",
                        "billing address",
                        "العنوان", "المنطقة", "المدينة",
                        "पता", "शहर",
                        "پتہ", "شہر"));
                    r.Add(W("code", "code", sup ? "supplier code" : "customer code",
                        sup ? "vendor id" : "customer id", "account no", "account number",
                        "الكود", "كود", sup ? "كود المورد" : "كود العميل", "رقم الحساب",
                        "कोड", "کوڈ"));
                    r.Add(W("note", "note", "notes", "comment", "comments", "remarks",
                        "ملاحظات", "ملاحظة",
                        "टिप्पणी", "नोट",
                        "نوٹ", "تبصرہ"));
                    break;
                }
                // The stock kind has a smaller vocabulary, and its quantity list adds "count" and
                // "counted".
                case Stock:
                    r.Add(W("barcode", "barcode", "bar code", "ean", "upc", "gtin",
                        "الباركود", "باركود", "बारकोड", "بارکوڈ"));
                    r.Add(W("code", "sku", "code", "item code", "product code", "internal reference",
                        "كود", "الكود", "كود الصنف", "कोड", "आइटम कोड", "کوڈ"));
                    r.Add(W("name", "name", "product", "item", "item name", "product name",
                        "الاسم", "الصنف", "اسم الصنف", "المنتج", "नाम", "आइटम", "نام", "آئٹم"));
                    r.Add(W("stock", "stock", "qty", "quantity", "on hand", "in stock",
                        "quantity on hand", "current quantity", "opening stock", "counted", "count",
                        "المخزون", "الكمية", "الرصيد", "الرصيد الافتتاحي", "الجرد",
                        "स्टॉक", "मात्रा", "اسٹاک", "مقدار"));
                    r.Add(W("cost", "cost", "unit cost", "cost price", "purchase price",
                        "التكلفة", "سعر الشراء", "लागत", "لاگت"));
                    r.Add(W("expiry", "expiry", "expiry date", "best before",
                        "الصلاحية", "تاريخ الصلاحية", "समाप्ति तिथि", "میعاد"));
                    r.Add(W("lot", "lot", "batch", "lot no", "batch no",
                        "التشغيلة", "رقم التشغيلة", "बैच", "بیچ"));
                    break;
            }
            return r;
        }

        /// <summary>
        /// The first argument is the field key, not a word. The key itself is not indexed unless a
        /// word repeats it, as "name" and "barcode" do.
        /// </summary>
        private static System.Collections.Generic.KeyValuePair<string, string[]> W(string key, params string[] words)
        {
            return new System.Collections.Generic.KeyValuePair<string, string[]>(key, words);
        }
    }

    /// <summary>The Malayalam and Bengali words for the columns of each kind.</summary>
    internal static class ImpSynonymsMlBn
    {
        /// <summary>
        /// Has the same shape and keys as ImpKinds.Synonyms. Words merges it second, so a word that
        /// table already claimed keeps its earlier field.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string[]>> Of(string kind)
        {
            var r = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string[]>>();
            switch (kind)
            {
                case ImpKinds.Products:
                    r.Add(W("name", "പേര്", "ഉൽപ്പന്നം", "ഉൽപ്പന്നത്തിന്റെ പേര്", "ഐറ്റം",
                        "ഐറ്റത്തിന്റെ പേര്", "സാധനം", "സാധനത്തിന്റെ പേര്",
                        "নাম", "পণ্য", "পণ্যের নাম", "আইটেম", "আইটেমের নাম", "মাল", "মালের নাম"));
                    r.Add(W("altname", "മറ്റൊരു പേര്", "രണ്ടാമത്തെ പേര്", "ഇംഗ്ലീഷ് പേര്", "അറബിക് പേര്",
                        "অন্য নাম", "দ্বিতীয় নাম", "ইংরেজি নাম", "আরবি নাম"));
                    r.Add(W("barcode", "ബാർകോഡ്", "ബാർകോഡ് നമ്പർ", "বারকোড", "বারকোড নম্বর"));
                    r.Add(W("code", "കോഡ്", "ഐറ്റം കോഡ്", "ഉൽപ്പന്ന കോഡ്", "কোড", "আইটেম কোড", "পণ্য কোড"));
                    r.Add(W("category", "കാറ്റഗറി", "വിഭാഗം", "ഗ്രൂപ്പ്",
                        "ক্যাটাগরি", "বিভাগ", "শ্রেণি", "গ্রুপ"));
                    r.Add(W("price", "വില", "വിൽപ്പന വില", "വിൽക്കുന്ന വില", "ചില്ലറ വില", "റേറ്റ്",
                        "দাম", "বিক্রয় মূল্য", "বিক্রির দাম", "খুচরা দাম", "খুচরা মূল্য", "মূল্য", "দর", "রেট"));
                    r.Add(W("cost", "കോസ്റ്റ്", "വാങ്ങിയ വില", "വാങ്ങൽ വില", "ചെലവ്",
                        "কেনা দাম", "ক্রয় মূল্য", "ক্রয়মূল্য", "খরচ"));
                    r.Add(W("price2", "മൊത്തവില", "ഹോൾസെയിൽ വില", "পাইকারি দাম", "পাইকারি মূল্য", "পাইকারি"));
                    r.Add(W("tax", "ടാക്സ്", "നികുതി", "ট্যাক্স", "কর", "ভ্যাট"));
                    r.Add(W("unit", "യൂണിറ്റ്", "ইউনিট", "একক"));
                    r.Add(W("byweight", "തൂക്കത്തിൽ", "തൂക്കി വിൽക്കുന്നത്", "ওজনে", "ওজনে বিক্রি"));
                    r.Add(W("stock", "സ്റ്റോക്ക്", "എണ്ണം", "ഓപ്പണിങ് സ്റ്റോക്ക്",
                        "স্টক", "পরিমাণ", "মজুদ", "ওপেনিং স্টক"));
                    r.Add(W("par", "ഫുൾ സ്റ്റോക്ക്", "പരമാവധി സ്റ്റോക്ക്", "ফুল স্টক", "সর্বোচ্চ স্টক"));
                    r.Add(W("expiry", "എക്സ്പയറി", "എക്സ്പയറി തീയതി", "കാലാവധി",
                        "মেয়াদ", "মেয়াদের তারিখ", "মেয়াদ শেষ", "এক্সপায়ারি"));
                    r.Add(W("lot", "ലോട്ട്", "ബാച്ച്", "ബാച്ച് നമ്പർ", "লট", "ব্যাচ", "ব্যাচ নম্বর"));
                    r.Add(W("description", "വിവരണം", "വിശദാംശങ്ങൾ", "বিবরণ", "বিস্তারিত"));
                    r.Add(W("group", "മൂല ഉൽപ്പന്നം", "মূল পণ্য"));
                    r.Add(W("variant", "വേരിയന്റ്", "സൈസ്", "നിറം", "ভ্যারিয়েন্ট", "সাইজ", "রং", "রঙ"));
                    r.Add(W("active", "സജീവം", "ആക്റ്റീവ്", "সক্রিয়", "চালু"));
                    break;
                case ImpKinds.Customers:
                case ImpKinds.Suppliers:
                {
                    // As in the other table, the words that name the party switch with the kind.
                    bool sup = kind == ImpKinds.Suppliers;
                    r.Add(W("name", "പേര്", sup ? "സപ്ലയർ" : "കസ്റ്റമർ",
                        sup ? "സപ്ലയറുടെ പേര്" : "കസ്റ്റമറുടെ പേര്", "കമ്പനി",
                        "নাম", sup ? "সাপ্লায়ার" : "কাস্টমার",
                        sup ? "সাপ্লায়ারের নাম" : "কাস্টমারের নাম", "কোম্পানি"));
                    r.Add(W("phone", "ഫോൺ", "മൊബൈൽ", "ഫോൺ നമ്പർ", "മൊബൈൽ നമ്പർ",
                        "ফোন", "মোবাইল", "ফোন নম্বর", "মোবাইল নম্বর"));
                    r.Add(W("email", "ഇ-മെയിൽ", "ഇമെയിൽ", "ই-মেইল", "ইমেইল"));
                    // The balance words again differ between suppliers and customers, while a few,
                    // such as the word for balance, appear on both sides.
                    r.Add(sup
                        ? W("balance", "കൊടുക്കാനുള്ളത്", "കുടിശ്ശിക", "ബാലൻസ്", "দেনা", "বকেয়া", "ব্যালেন্স")
                        : W("balance", "കുടിശ്ശിക", "കടം", "കിട്ടാനുള്ളത്", "ബാലൻസ്",
                            "বকেয়া", "বাকি", "পাওনা", "ব্যালেন্স"));
                    r.Add(W("taxno", "ടാക്സ് നമ്പർ", "ট্যাক্স নম্বর"));
                    r.Add(W("address", "വിലാസം", "സ്ഥലം", "ঠিকানা", "এলাকা", "শহর"));
                    r.Add(W("code", "കോഡ്", "কোড"));
                    r.Add(W("note", "കുറിപ്പ്", "നോട്ട്", "নোট", "মন্তব্য"));
                    break;
                }
                case ImpKinds.Stock:
                    r.Add(W("barcode", "ബാർകോഡ്", "বারকোড"));
                    r.Add(W("code", "കോഡ്", "ഐറ്റം കോഡ്", "কোড", "আইটেম কোড"));
                    r.Add(W("name", "പേര്", "ഉൽപ്പന്നം", "ഐറ്റം", "സാധനം", "নাম", "পণ্য", "আইটেম", "মাল"));
                    r.Add(W("stock", "സ്റ്റോക്ക്", "എണ്ണം", "എണ്ണിയത്", "স্টক", "পরিমাণ", "মজুদ", "গণনা"));
                    r.Add(W("cost", "കോസ്റ്റ്", "വാങ്ങിയ വില", "কেনা দাম", "ক্রয় মূল্য"));
                    r.Add(W("expiry", "എക്സ്പയറി", "എക്സ്പയറി തീയതി", "মেয়াদ", "মেয়াদের তারিখ"));
                    r.Add(W("lot", "ലോട്ട്", "ബാച്ച്", "লট", "ব্যাচ"));
                    break;
            }
            return r;
        }

        private static System.Collections.Generic.KeyValuePair<string, string[]> W(string key, params string[] words)
        {
            return new System.Collections.Generic.KeyValuePair<string, string[]>(key, words);
        }
    }

    /// <summary>What the mode of an import may be.</summary>
    public static class ImpModes
    {
        /// <summary>Keep a row that already exists. The default.</summary>
        public const string Skip = "skip";

        /// <summary>Replace the prices of a row that already exists.</summary>
        public const string Prices = "prices";

        /// <summary>Everything of a file wins a field it fills.</summary>
        public const string All = "all";

        /// <summary>
        /// Ordinal and case-sensitive: "prices" and "all" pass through, while null, "", "All" and
        /// any other string become "skip".
        /// </summary>
        public static string Normalize(string m) => m == Prices || m == All ? m : Skip;
    }

    /// <summary>One column of a catalogue: where it is and what the operator did with it.</summary>
    public sealed class ImpColumn
    {
        public int Index;
        public string Header = "";
        public string Field = "";     // an ImpKinds field, "" when ignored
        public string How = "";       // when a field has several rules
        public string Store = "";     // where a stock column's money goes
        /// <summary>
        /// Every column starts with its own empty list, so adding to it never needs a null check.
        /// </summary>
        public System.Collections.Generic.List<string> Samples = new System.Collections.Generic.List<string>();
    }

    /// <summary>Options that read or write a file in a form it cannot state itself.</summary>
    public sealed class ImpOptions
    {
        /// <summary>The decimal mark a price is written with; null work it out per value.</summary>
        public System.Nullable<ImpDecimal> Decimal;

        /// <summary>How a numeric date is read; null work it out where it can name one.</summary>
        public System.Nullable<ImpDateOrder> DateOrder;

        /// <summary>Whether a row that already exists is skipped or overwritten.</summary>
        public string Mode = ImpModes.Skip;

        /// <summary>The business day an export dates itself with; MinValue when it names none.</summary>
        public DateTime OpeningDate = DateTime.MinValue;

        public string Branch = "main";
    }
}
