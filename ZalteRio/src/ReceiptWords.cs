/*
 * Supplies receipt labels by key through three IReceiptWords sources, chosen by the factory
 * methods. LangWords turns a receipt key into a locale-string key through Map and reads it from
 * the program's strings or from one named locale. TillWords answers from a fixed Arabic/English
 * table first and passes any other key to a LangWords. DictWords answers from a caller's
 * dictionary and hands misses to a fallback, which can be any of these, so lookups form a chain
 * that ends with the key itself. Format fills numbered placeholders in a looked-up word.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// The words a printed receipt uses, from one place so the till, the tablet and the head's
    /// reprint say the same thing.
    ///
    /// The wording comes from the program's locale strings, or from the till's own table for a
    /// receipt that has to read as the till printed it.
    /// </summary>
    public static class ReceiptWords
    {
        /// <summary>Every key the receipt words know.</summary>
        public static readonly string[] Keys = new string[]
        {
            "receipt_no", "invoice_no", "test_print", "time", "cashier",
            "customer", "client", "phone", "client_tax_no",
            "wholesale", "table", "void_title", "return_title",
            "return_of", "of_receipt", "part_of", "split_from", "part_before", "part_left", "part_adjust",
            "item", "qty", "price", "line_total", "line_discount", "discount", "subtotal",
            "net", "service", "total", "refunded", "vat_included",
            "tender", "cash", "card", "credit", "split", "on_credit", "paid", "change", "balance_owed",
            "balance_after", "pts_paid", "pts_due", "pts_back_value", "pts_refund_money",
            "pts_redeemed", "pts_earned", "pts_taken", "pts_back", "pts_balance", "pts_n",
            "thanks", "copy", "pay_qr", "sign_buyer", "provisional_ar", "provisional_en",
            // What comes back from the acquirer when the bill was paid by card.
            "pay_card_no", "pay_auth", "pay_tid", "pay_ref", "pay_by_qr",
            // The tax's own name and number.
            "tax_name", "tax_short", "tax_id",
            // The name of the paper itself.
            "invoice_title", "ereceipt",
            "prices_include_tax",
            // The delivery slip.
            "dlv_slip", "dlv_type_dine_in", "dlv_type_takeaway", "dlv_type_delivery",
            "dlv_customer", "dlv_phone", "dlv_address", "dlv_note", "dlv_driver",
            "dlv_collect", "dlv_paid_by", "dlv_due", "dlv_due_all_day", "dlv_due_until"
        };

        /// <summary>
        /// LangWords returns both provisional notes before any locale lookup, and TillWords has no
        /// entry for them, so every locale and the till wording print these same two lines.
        /// </summary>
        public const string ProvisionalAr = "رقم مؤقت — يُستبدل عند الاتصال";
        public const string ProvisionalEn = "provisional, final number after sync";

        /// <summary>
        /// The bool form reads through L.Get with an Arabic flag; the string form reads one named
        /// locale, such as the one a replayed sale was kept in.
        /// </summary>
        public static IReceiptWords Lang(bool arabic) { return new LangWords(arabic); }
        /// <summary>The receipt's own wording, in any locale - current or one replaying a sale it was kept in.</summary>
        public static IReceiptWords Locale(string locale) { return new LangWords(locale); }
        public static IReceiptWords Till(bool arabic) { return new TillWords(arabic); }

        /// <summary>
        /// A null dictionary acts as an empty one, and a null fallback makes an unknown key come
        /// back as itself. Passing Till(true) as the fallback gives the chain dictionary, then till
        /// table, then locale strings.
        /// </summary>
        public static IReceiptWords Of(IDictionary<string, string> words, IReceiptWords fallback)
        {
            return new DictWords(words, fallback);
        }

        /// <summary>Formats a word that carries numbers - {0}, {1} - returning the word as it is when it does not format.</summary>
        public static string Format(IReceiptWords w, string key, params object[] args)
        {
            var v = w.Word(key);
            // A word whose placeholders do not match the arguments, such as "{1}" with only one
            // argument or a stray "{", throws FormatException. The word is then printed
            // unformatted instead of failing the receipt.
            try { return string.Format(Fmt.Inv, v, args); }
            catch (FormatException) { return v; }
        }

        /// <summary>The wording from the program's locale strings.</summary>
        sealed class LangWords : IReceiptWords
        {
            readonly bool _ar;
            readonly LocaleStrings _locale;
            /// <summary>
            /// Leaves _locale null, so Word reads through L.Get with the Arabic flag.
            /// </summary>
            public LangWords(bool arabic) { _ar = arabic; L.Load(); }
            public LangWords(string locale)
            {
                L.Load();
                _locale = L.For(locale);
                // The flag is still set from the locale, true when the language of its canonical
                // form is "ar".
                _ar = L.LanguageOf(L.Canonical(locale)) == "ar";
            }
            public string Word(string key)
            {
                // These are checked before Map and the locale, so no locale string can change the
                // two provisional notes.
                if (key == "provisional_ar") return ProvisionalAr;
                if (key == "provisional_en") return ProvisionalEn;
                string t;
                // Keys with no Map entry, such as "split", "thanks", "copy", "tax_name" or the
                // dlv_ keys, are looked up in the locale strings under their own name.
                if (!Map.TryGetValue(key, out t)) t = key;
                var v = _locale != null ? _locale.Get(t) : L.Get(t, _ar);
                // When the locale has no string, the receipt key itself is printed, so
                // "receipt_no" comes out rather than "r_receipt".
                return v ?? key;
            }
            /// <summary>
            /// Several receipt keys share one locale string: "line_total" and "total" both read
            /// "r_total", and "return_of" and "of_receipt" both read "r_return_of". Editing such a
            /// string changes every label that maps to it.
            /// </summary>
            static readonly Dictionary<string, string> Map = new Dictionary<string, string>
            {
                { "receipt_no", "r_receipt" }, { "invoice_no", "inv_no" },
                { "test_print", "r_test" },
                { "time", "inv_date" }, { "cashier", "r_cashier" }, { "customer", "inv_customer" },
                { "client", "r_client" },
                { "phone", "inv_phone" }, { "client_tax_no", "client_tax_no" },
                { "wholesale", "r_wholesale" }, { "table", "r_table" },
                { "void_title", "r_void" }, { "return_title", "r_return" },
                { "return_of", "r_return_of" }, { "of_receipt", "r_return_of" },
                { "part_of", "r_part_of" }, { "split_from", "r_split_from" },
                { "part_before", "r_part_before" }, { "part_left", "r_part_left" },
                { "part_adjust", "r_part_adjust" },
                { "item", "r_item" }, { "qty", "r_qty" }, { "price", "r_price" },
                { "line_total", "r_total" }, { "line_discount", "r_discount" },
                { "discount", "r_discount" }, { "subtotal", "r_subtotal" },
                { "net", "inv_net" }, { "service", "r_service" }, { "total", "r_total" },
                { "refunded", "r_refunded" }, { "vat_included", "r_vat_incl" },
                { "tender", "r_tender" }, { "cash", "cash_part" }, { "card", "tender_card" },
                { "credit", "credit_pay" }, { "on_credit", "credit_pay" },
                { "paid", "r_paid" }, { "change", "r_change" }, { "balance_owed", "st_balance" },
                { "balance_after", "st_balance" },
                { "pts_paid", "r_pts_paid" }, { "pts_due", "r_pts_due" },
                { "pts_back_value", "r_pts_back_value" }, { "pts_refund_money", "r_pts_refund_money" },
                { "pts_redeemed", "r_pts_redeemed" }, { "pts_earned", "r_pts_earned" },
                { "pts_taken", "r_pts_taken" }, { "pts_back", "r_pts_back" },
                { "pts_balance", "r_pts_balance" }, { "pts_n", "pts_balance_n" },
                { "pay_qr", "pay_qr_default" },
                { "sign_buyer", "inv_sign_buyer" },
                { "pay_card_no", "r_pay_card" }, { "pay_auth", "r_pay_auth" },
                { "pay_tid", "r_pay_tid" }, { "pay_ref", "r_pay_ref" }, { "pay_by_qr", "r_pay_qr" },
                { "tax_id", "r_vat_no" },
                { "invoice_title", "inv_thermal_title" }, { "ereceipt", "r_eta" },
                { "prices_include_tax", "r_vat_incl" }
            };
        }

        /// <summary>The till's own wording, with the locale strings behind it for any other key.</summary>
        sealed class TillWords : IReceiptWords
        {
            readonly bool _ar;
            readonly IReceiptWords _lang;
            /// <summary>
            /// The LangWords fallback is built with the same Arabic flag as the table lookup.
            /// </summary>
            public TillWords(bool arabic) { _ar = arabic; _lang = new LangWords(arabic); }
            public string Word(string key)
            {
                string[] pair;
                if (T.TryGetValue(key, out pair))
                    return _ar ? pair[0] : pair[1];
                return _lang.Word(key);
            }
            /// <summary>
            /// Entries here take precedence over the locale strings, so a till receipt keeps this
            /// fixed wording whatever the locale files say for the same key.
            /// </summary>
            static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
            {
                { "receipt_no", new[] { "فاتورة", "Receipt" } },
                { "time", new[] { "الوقت", "Time" } },
                { "cashier", new[] { "الكاشير", "Cashier" } },
                { "customer", new[] { "العميل", "Customer" } },
                { "of_receipt", new[] { "من فاتورة", "Of receipt" } },
                { "wholesale", new[] { "سعر الجملة", "Wholesale price" } },
                { "return_title", new[] { "مرتجع", "RETURN" } },
                { "void_title", new[] { "إلغاء", "VOID" } },
                { "item", new[] { "الصنف", "Item" } },
                { "qty", new[] { "الكمية", "Qty" } },
                { "price", new[] { "السعر", "Price" } },
                { "line_total", new[] { "الإجمالي", "Total" } },
                { "line_discount", new[] { "خصم", "Discount" } },
                { "discount", new[] { "الخصم", "Discount" } },
                { "subtotal", new[] { "قبل الخصم", "Subtotal" } },
                { "service", new[] { "الخدمة", "Service" } },
                { "tax_short", new[] { "الضريبة", "VAT" } },
                { "vat_included", new[] { "شامل", "included" } },
                { "total", new[] { "الإجمالي", "TOTAL" } },
                { "tender", new[] { "طريقة الدفع", "Tender" } },
                { "cash", new[] { "نقدي", "Cash" } },
                { "card", new[] { "فيزا", "Card" } },
                { "credit", new[] { "آجل", "Credit" } },
                { "split", new[] { "نقدي + فيزا", "Cash + card" } },
                { "paid", new[] { "المدفوع", "Paid" } },
                { "change", new[] { "الباقي", "Change" } },
                { "balance_after", new[] { "الرصيد", "Balance" } },
                { "thanks", new[] { "شكراً", "Thank you" } },
                { "copy", new[] { "نسخة", "copy" } }
            };
        }

        /// <summary>The same words from a table the caller already holds - the till's strings file.</summary>
        sealed class DictWords : IReceiptWords
        {
            readonly IDictionary<string, string> _d;
            readonly IReceiptWords _fallback;
            /// <summary>
            /// A null dictionary is replaced by an empty one, so Word never fails on it and every
            /// key goes straight to the fallback.
            /// </summary>
            public DictWords(IDictionary<string, string> d, IReceiptWords fallback) { _d = d ?? new Dictionary<string, string>(); _fallback = fallback; }
            public string Word(string key)
            {
                string v;
                // A key mapped to null counts as missing and falls through, while an empty string
                // is present and is returned as it is.
                if (_d.TryGetValue(key, out v) && v != null) return v;
                // With no fallback the key itself is returned, as LangWords does for a missing
                // string.
                return _fallback == null ? key : _fallback.Word(key);
            }
        }
    }
}
