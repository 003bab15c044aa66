/*
 * Holds two static tables, concepts (terms leading to routes) and intents (phrases leading to
 * targets), and matches an already tokenised query against them. TermMatches is the core: each
 * word of a term must claim its own query token, and a word prefers an exact or FinderText.Bare
 * match, then a prefix of four or more characters, then a typo as judged by FinderText.Word.
 * MatchConcepts keeps, for each concept, the term that covers the most query tokens, and then
 * drops typo-only concepts whose tokens exact concepts already cover. MatchIntents matches phrases
 * on significant words only, requires every significant query word to be covered, and marks a
 * meaning Full when the whole phrase lines up with the whole query. Concept, Intent and
 * ConceptsOfRoute are plain linear scans over the same arrays.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio {
    // ============================================================
    // FinderLexicon - the curated dictionaries the smart Finder
    // searches, in Arabic and English. Two kinds of entry:
    //
    //  - CONCEPTS are the words staff call things: waiter, table,
    //    recipe, ingredients, attendance, split bill, till, stock,
    //    receipt, cashier... Each concept knows its aliases in BOTH
    //    languages and the screens it leads to.
    //  - INTENTS are phrases that mean "take me to a report/product-
    //    tracking screen": "who was late", "what sold most",
    //    "where is my stock", "count stock"...
    //
    // They are plain data (no logic) so a concept can be added, once,
    // and it is immediately searchable.
    // ============================================================
    public static class FinderLexicon {

        // Concepts. Terms are matched (fuzzily) over the query tokens.
        public static readonly FinderConcept[] Concepts = new FinderConcept[] {
            new FinderConcept {
                // TermMatches matches a term word by word, so a multi-word term such as "floor
                // plan" needs two distinct query tokens. Routes are what ConceptsOfRoute searches,
                // and one route can sit under several concepts: "/waiter" also appears under table
                // and split_bill. Feature is set only on some entries and is left at its default
                // elsewhere.
                Id = "waiter", Feature = "table_qr",
                Terms = new string[] { "waiter", "waiters", "garcon", "garçon", "waitress",
                    "server", "captain", "نادل", "جرسون", "جرسونات", "ويتر", "كابتن صاله" },
                Routes = new string[] { "/waiter", "/settings/online/table-ordering", "/help/table-ordering" } },
            new FinderConcept {
                Id = "table", Feature = "tables",
                Terms = new string[] { "table", "tables", "floor", "floor plan", "dine in",
                    "dine-in", "seating", "طاوله", "طاولات", "ترابيزه", "ترابيزات", "صاله" },
                Routes = new string[] { "/tables", "/waiter", "/settings/online/spots", "/help/table-ordering" } },
            new FinderConcept {
                Id = "recipe", Feature = "food_cost",
                Terms = new string[] { "recipe", "recipes", "ingredient", "ingredients", "bom",
                    "bill of materials", "وصفه", "وصفات", "مكونات", "خامات" },
                Routes = new string[] { "/reports/ingredients", "/reports/food-cost", "/stock/prepare", "/production" } },
            new FinderConcept {
                Id = "attendance",
                Terms = new string[] { "clock in", "clock out", "clock-in", "attendance", "punch",
                    "timesheet", "حضور", "انصراف", "بصمه" },
                Routes = new string[] { "/pos/clock", "/staff/timesheet", "/hr/attendance", "/hr/timesheets", "/hr/me/clock" } },
            new FinderConcept {
                Id = "split_bill",
                Terms = new string[] { "split bill", "split the bill", "split", "share invoice",
                    "split check", "divide bill", "تقسيم الفاتوره", "تقسيم الحساب", "تقسيم" },
                Routes = new string[] { "/pos/sell", "/waiter" } },
            new FinderConcept {
                Id = "digital_receipt",
                Terms = new string[] { "no paper", "go green", "digital receipt", "e-receipt",
                    "ereceipt", "paperless", "receipt link", "ايصال الكتروني", "بدون ورق", "ايصال ديجيتال" },
                Routes = new string[] { "/settings/selling" } },
            new FinderConcept {
                Id = "kitchen", Feature = "kitchen",
                Terms = new string[] { "kitchen", "kds", "chef", "cook", "مطبخ", "شيف" },
                Routes = new string[] { "/kitchen", "/pos/board", "/settings/screens" } },
            new FinderConcept {
                Id = "receipt",
                Terms = new string[] { "receipt", "receipts", "ticket", "bill",
                    "ايصال", "ايصالات", "فاتوره", "فواتير", "بون" },
                Routes = new string[] { "/receipts", "/reports/receipts" } },
            new FinderConcept {
                Id = "product",
                Terms = new string[] { "product", "products", "item", "items", "sku", "catalog",
                    "صنف", "اصناف", "منتج", "منتجات" },
                Routes = new string[] { "/products" } },
            new FinderConcept {
                Id = "customer",
                Terms = new string[] { "customer", "customers", "client", "clients",
                    "عميل", "عملاء", "زبون", "زباين" },
                Routes = new string[] { "/customers" } },
            new FinderConcept {
                Id = "supplier",
                Terms = new string[] { "supplier", "suppliers", "vendor", "vendors", "مورد", "موردين" },
                Routes = new string[] { "/suppliers" } },
            new FinderConcept {
                Id = "stock",
                Terms = new string[] { "stock", "inventory", "مخزون", "مخزن", "بضاعه" },
                Routes = new string[] { "/stock", "/reports/stock" } },
            new FinderConcept {
                Id = "payroll",
                Terms = new string[] { "payroll", "salary", "salaries", "wages", "payslip",
                    "رواتب", "مرتبات", "مرتب", "قبض" },
                Routes = new string[] { "/hr/payroll", "/staff/ledger" } },
            new FinderConcept {
                Id = "discount",
                Terms = new string[] { "discount", "offer", "promotion", "خصم", "عرض", "عروض" },
                Routes = new string[] { "/settings/promotions", "/settings/selling" } },
            new FinderConcept {
                Id = "loyalty",
                Terms = new string[] { "loyalty", "points", "stamp card", "stamps",
                    "نقاط", "ولاء", "كارت الختم" },
                Routes = new string[] { "/settings/loyalty", "/settings/stamps", "/reports/loyalty" } },
            new FinderConcept {
                Id = "printer",
                Terms = new string[] { "printer", "print", "receipt printer", "طابعه", "طباعه" },
                Routes = new string[] { "/settings/devices" } },
            new FinderConcept {
                Id = "till",
                Terms = new string[] { "till", "tills", "cash register", "register", "pos terminal",
                    "pair a device", "جهاز الكاشير", "ماكينه الكاشير", "ربط جهاز" },
                Routes = new string[] { "/setup/till", "/settings/tills", "/settings/devices" } },
            new FinderConcept {
                Id = "scale", Feature = "weight",
                Terms = new string[] { "scale", "weight", "weigh", "ميزان", "وزن" },
                Routes = new string[] { "/settings/weight", "/weigh/batch", "/settings/devices" } },
            new FinderConcept {
                Id = "tax",
                Terms = new string[] { "tax", "vat", "ضريبه", "القيمه المضافه" },
                Routes = new string[] { "/settings/selling", "/reports/tax" } },
            new FinderConcept {
                Id = "staff",
                Terms = new string[] { "staff", "employee", "employees", "team", "users",
                    "موظف", "موظفين", "عمال", "فريق" },
                Routes = new string[] { "/team", "/staff", "/hr" } },
            new FinderConcept {
                Id = "delivery",
                Terms = new string[] { "delivery", "driver", "drivers", "توصيل", "دليفري", "طيار" },
                Routes = new string[] { "/delivery", "/settings/delivery" } },
            new FinderConcept {
                Id = "expiry", Feature = "expiry",
                Terms = new string[] { "expiry", "expiration", "expired", "صلاحيه", "انتهاء" },
                Routes = new string[] { "/stock/expiring", "/stock/expiry", "/reports/expired-lots" } },
            new FinderConcept {
                Id = "barcode",
                Terms = new string[] { "barcode", "label", "labels", "shelf label", "باركود", "ليبل", "ملصق" },
                Routes = new string[] { "/products/labels" } },
            new FinderConcept {
                Id = "branch",
                Terms = new string[] { "branch", "branches", "store", "فرع", "فروع" },
                Routes = new string[] { "/settings/branches", "/reports/branches" } },
            new FinderConcept {
                Id = "shift",
                Terms = new string[] { "shift", "drawer", "z report", "end of day",
                    "ورديه", "شيفت", "درج" },
                Routes = new string[] { "/shifts", "/reports/shifts" } },
            new FinderConcept {
                Id = "online_shop",
                Terms = new string[] { "online shop", "website", "online menu", "menu",
                    "منيو", "متجر", "اونلاين" },
                Routes = new string[] { "/settings/online", "/orders" } },
            new FinderConcept {
                Id = "refund",
                Terms = new string[] { "refund", "return", "returns", "مرتجع", "استرجاع", "ارجاع" },
                Routes = new string[] { "/receipts", "/reports/receipts" } },
            new FinderConcept {
                Id = "transfer",
                Terms = new string[] { "transfer", "transfers", "stock transfer", "stock transfers",
                    "move stock", "تحويل", "نقل", "تحويل مخزون" },
                Routes = new string[] { "/stock/transfers", "/wh/transfers" } },
            new FinderConcept {
                Id = "purchase",
                Terms = new string[] { "purchase", "purchases", "purchase order", "po", "buy",
                    "مشتريات", "امر شراء", "شراء" },
                Routes = new string[] { "/purchase-orders", "/stock/receive" } },
            new FinderConcept {
                Id = "waste", Feature = "prep",
                Terms = new string[] { "waste", "spoilage", "spoiled",
                    "هالك", "تالف", "هدر" },
                Routes = new string[] { "/stock/waste", "/stock/prepare" } },
            new FinderConcept {
                Id = "variants", Feature = "variants",
                Terms = new string[] { "size", "sizes", "color", "colour", "variant", "variants",
                    "مقاس", "مقاسات", "لون", "الوان" },
                Routes = new string[] { "/products" } },
            new FinderConcept {
                Id = "profit",
                Terms = new string[] { "profit", "margin", "earnings", "ربح", "مكسب", "ارباح" },
                Routes = new string[] { "/reports/profit", "/money/net" } },
            new FinderConcept {
                Id = "sales",
                Terms = new string[] { "sales", "revenue", "turnover", "مبيعات", "ايراد" },
                Routes = new string[] { "/reports/sales", "/" } },
        };

        // Intents: whole phrases that mean "show me this".
        public static readonly FinderIntent[] Intents = new FinderIntent[] {
            new FinderIntent {
                // MatchIntents reads only the significant words of each phrase, so phrases that
                // differ only in words that FinderText.Significant drops behave alike. Intent ids
                // share a namespace with nothing: "profit" is both a concept id and an intent id,
                // and Concept and Intent look each one up in its own table.
                Id = "late", Targets = new string[] { "/staff/timesheet", "/hr/timesheets", "/hr/attendance" },
                Phrases = new string[] { "who was late", "late staff", "late employees", "lateness",
                    "attendance exceptions", "who came late", "مين اتاخر", "التاخير", "المتاخرين",
                    "تاخير الموظفين", "من تاخر" } },
            new FinderIntent {
                Id = "top_products", Targets = new string[] { "/reports/sales/product" },
                Phrases = new string[] { "what sold most", "best sellers", "best selling", "top products",
                    "top selling", "most sold", "اكتر حاجه اتباعت", "الاكثر مبيعا", "اكتر صنف بيتباع",
                    "اكثر المنتجات مبيعا", "افضل المنتجات" } },
            new FinderIntent {
                Id = "profit", Targets = new string[] { "/reports/profit", "/money/net" },
                Phrases = new string[] { "how much profit", "profit report", "did i make money",
                    "how much did i make", "كام مكسب", "كسبت كام", "كم الربح", "صافي الربح",
                    "تقرير الربح" } },
            new FinderIntent {
                Id = "stock_where", Targets = new string[] { "/wh", "/stock", "/reports/stock" },
                Phrases = new string[] { "where is my stock", "stock by warehouse",
                    "stock per branch", "how much stock", "فين البضاعه", "المخزون فين",
                    "المخزون في المخازن", "اين المخزون" } },
            new FinderIntent {
                Id = "sales_hour", Targets = new string[] { "/reports/sales/hour", "/" },
                Phrases = new string[] { "sales by hour", "hourly sales", "busiest hour",
                    "sales per hour", "المبيعات بالساعه", "مبيعات الساعه", "ساعه الذروه" } },
            new FinderIntent {
                Id = "split_item", Targets = new string[] { "/pos/sell", "/waiter" },
                Phrases = new string[] { "split one pizza", "split one item", "share one item",
                    "split a dish", "share a pizza", "تقسيم صنف", "قسم البيتزا", "تقسيم بيتزا" } },
            new FinderIntent {
                Id = "sales_today", Targets = new string[] { "/" },
                Phrases = new string[] { "how much did i sell today", "sales today",
                    "today sales", "مبيعات النهارده", "بعت كام النهارده", "مبيعات اليوم" } },
            new FinderIntent {
                Id = "low_stock", Targets = new string[] { "/stock/low", "/stock/reorder" },
                Phrases = new string[] { "what is running out", "running out", "out of stock",
                    "low stock", "اللي خلص", "النواقص", "قرب يخلص" } },
            new FinderIntent {
                Id = "who_owes", Targets = new string[] { "/credit", "/reports/credit" },
                Phrases = new string[] { "who owes me", "who owes", "debts", "unpaid customers",
                    "مين عليه فلوس", "الديون", "الاجل" } },
            new FinderIntent {
                Id = "add_product", Targets = new string[] { "/products/new" },
                Phrases = new string[] { "add a product", "new product", "new item",
                    "create product", "اضافه صنف", "صنف جديد", "منتج جديد" } },
            new FinderIntent {
                Id = "close_day", Targets = new string[] { "/shifts", "/reports/shifts" },
                Phrases = new string[] { "close the drawer", "end of day", "close shift",
                    "قفل الدرج", "تقفيل اليوم", "قفل الورديه" } },
            new FinderIntent {
                Id = "count_stock", Targets = new string[] { "/stock/take", "/wh/counts" },
                Phrases = new string[] { "count stock", "inventory count", "stock take",
                    "stocktake", "جرد", "جرد المخزن" } },
            new FinderIntent {
                Id = "money_out", Targets = new string[] { "/expenses", "/money/net" },
                Phrases = new string[] { "where did my money go", "expenses", "spending",
                    "المصاريف", "صرفت كام" } },
            new FinderIntent {
                Id = "print_barcodes", Targets = new string[] { "/products/labels" },
                Phrases = new string[] { "print barcodes", "print labels", "barcode stickers",
                    "طباعه باركود", "طباعه ليبل" } },
        };

        /// <summary>
        /// Linear scan that returns the first concept whose Id equals id by ordinal string
        /// equality. An unknown id gives null, so callers must check before reading Routes or
        /// Terms.
        /// </summary>
        public static FinderConcept Concept(string id) {
            foreach (FinderConcept c in Concepts) if (c.Id == id) return c;
            return null;
        }

        /// <summary>
        /// Same scan over Intents. Because ids can repeat across the two tables (for example
        /// "profit"), asking the wrong table gives null or a different entry.
        /// </summary>
        public static FinderIntent Intent(string id) {
            foreach (FinderIntent c in Intents) if (c.Id == id) return c;
            return null;
        }

        // Concept ids whose routes include the given route, for screens.
        public static List<string> ConceptsOfRoute(string route) {
            // A new list on every call, filled in table order. A route no concept lists gives an
            // empty list, never null.
            List<string> outList = new List<string>();
            foreach (FinderConcept c in Concepts) {
                // Array.IndexOf needs an exact, case-sensitive match on the whole route string.
                // "/settings/devices" gives printer, till and scale, and "/waiter" gives waiter,
                // table and split_bill.
                if (Array.IndexOf<string>(c.Routes, route) >= 0) outList.Add(c.Id);
            }
            // The caller owns the returned list; changing it does not touch the static tables.
            return outList;
        }

        // --------------------------------------------------------
        // Matching helpers
        // --------------------------------------------------------

        // Does a (possibly multi-word) term match the query tokens?
        // Every word of the term must be covered by a DISTINCT query
        // token, so a one-word query cannot match "split bill" by
        // using the same word twice.
        public static bool TermMatches(string term, List<string> queryTokens,
            HashSet<string> used, ref bool typo) {
            // The term goes through the same Norm and Tokens steps that FinderQuery.Parse applies
            // to the query, so both sides are compared in one form.
            List<string> words = FinderText.Tokens(FinderText.Norm(term));
            // An empty term or an empty query fails here, before used or typo are touched.
            if (words.Count == 0 || queryTokens.Count == 0) return false;
            // Token strings claimed by earlier words of this term. Since it is a set of strings, a
            // token repeated in the query can be claimed only once: "split split" cannot stand in
            // for two words.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);
            // Kept local and copied to the ref flag only on success, so a term that fails halfway
            // leaves the caller's typo flag as it was.
            bool usedTypo = false;
            foreach (string w in words) {
                string best = null;
                int bestKind = -1;
                // For one term word, every unclaimed query token is tried and the lowest kind
                // wins. On equal kinds the earlier token in query order stays.
                foreach (string q in queryTokens) {
                    if (taken.Contains(q)) continue;
                    int kind = MatchTermWord(q, w);
                    if (kind == -1) continue;
                    // Prefer an exact match; then a prefix; then a typo.
                    if (best == null || kind < bestKind) {
                        best = q;
                        bestKind = kind;
                    }
                    // An exact match cannot be beaten, so the search for this word stops at the
                    // first one.
                    if (kind == 0) break;
                }
                // One uncovered word fails the whole term; a partial match does not count.
                if (best == null) return false;
                // Claiming the token stops a later word of the same term from reusing it.
                taken.Add(best);
                if (bestKind == 2) usedTypo = true;
            }
            // Claimed tokens are added to the caller's set rather than replacing it, so callers
            // pass a fresh set for each term, as MatchConcepts and MatchIntents do.
            foreach (string q in taken) used.Add(q);
            // The ref flag is only ever set to true here, never cleared.
            if (usedTypo) typo = true;
            return true;
        }

        // 0 exact / bare match, 1 the query token (4+ letters) is a
        // prefix of the term word, 2 typo, -1 no.
        private static int MatchTermWord(string q, string w) {
            // Kind 0 covers plain equality and equality after FinderText.Bare on both sides.
            if (q == w || FinderText.Bare(q) == FinderText.Bare(w)) return 0;
            // Only the query token may be the prefix, and it needs at least four characters:
            // "wait" reaches "waiter", but "wai" does not, and "waiters" does not match the term
            // word "waiter" this way.
            if (q.Length >= 4 && w.StartsWith(q, StringComparison.Ordinal)) return 1;
            // Only a return value of exactly 2 from FinderText.Word counts as a typo; every other
            // value means no match.
            return FinderText.Word(q, w) == 2 ? 2 : -1;
        }

        // Concepts the query talks about. A concept matched only by a
        // typo is dropped when exact concepts already claimed all of
        // its words.
        public static List<FinderMeaning> MatchConcepts(List<string> tokens) {
            // One meaning at most per concept, added in Concepts table order.
            List<FinderMeaning> found = new List<FinderMeaning>();
            foreach (FinderConcept concept in Concepts) {
                FinderMeaning best = null;
                foreach (string term in concept.Terms) {
                    HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
                    bool typo = false;
                    if (TermMatches(term, tokens, used, ref typo)) {
                        // A term that claims more query tokens wins, and on a tie an exact match
                        // replaces a typo match. For "split bill", the split_bill concept keeps
                        // the term "split bill" (2 tokens) over "split" (1 token), while the
                        // receipt concept separately matches on "bill".
                        if (best == null || used.Count > best.Words.Count
                            || (used.Count == best.Words.Count && best.Typo && !typo)) {
                            // Words keeps the used set of the winning term, so it lists exactly
                            // the query tokens this concept covered.
                            best = new FinderMeaning {
                                Id = concept.Id, Typo = typo, Words = used, Term = term
                            };
                        }
                    }
                }
                // Concepts with no matching term add nothing.
                if (best != null) found.Add(best);
            }
            // Drop typo-only meanings whose words an exact meaning owns.
            HashSet<string> exact = new HashSet<string>(StringComparer.Ordinal);
            // Union of the tokens claimed by every exact meaning, used as the ownership set for
            // the filter below.
            foreach (FinderMeaning m in found) {
                if (!m.Typo) foreach (string w in m.Words) exact.Add(w);
            }
            // With no exact meanings nothing is removed, so a query made only of typos still keeps
            // its typo concepts.
            if (exact.Count > 0) {
                found.RemoveAll(delegate(FinderMeaning m) {
                    // A typo meaning survives if even one of its tokens is not covered by an exact
                    // meaning. The Count guard stops an empty set from counting as a subset and
                    // being dropped.
                    return m.Typo && m.Words.Count > 0 && m.Words.IsSubsetOf(exact); });
            }
            return found;
        }

        /// <summary>
        /// Also matches on the raw token list, but coverage is measured against the significant
        /// tokens; one meaning at most per intent, in Intents table order.
        /// </summary>
        public static List<FinderMeaning> MatchIntents(List<string> tokens) {
            List<FinderMeaning> found = new List<FinderMeaning>();
            // Computed once for all intents. If it is empty, TermMatches returns false for every
            // phrase and no intent matches.
            List<string> sig = FinderText.Significant(tokens);
            foreach (FinderIntent intent in Intents) {
                FinderMeaning best = null;
                foreach (string phrase in intent.Phrases) {
                    // Match on significant words, and every significant
                    // query word must be covered by the phrase.
                    List<string> pw = FinderText.Significant(FinderText.Tokens(FinderText.Norm(phrase)));
                    // A fresh set per phrase, because TermMatches only adds to it.
                    HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
                    bool typo = false;
                    // Because used can only hold tokens from sig, the count test means every
                    // significant query word was claimed. A query with an extra significant word,
                    // such as a product name, fails the phrase even if the phrase itself matched.
                    if (TermMatches(string.Join(" ", pw.ToArray()), sig, used, ref typo) && used.Count >= sig.Count) {
                        // A "full" meaning matches EVERY query word of a
                        // phrase of two or more words, exactly.
                        List<string> toks = FinderText.Tokens(FinderText.Norm(phrase));
                        HashSet<string> all = new HashSet<string>(StringComparer.Ordinal);
                        bool allTypo = false;
                        // Full needs a phrase of at least two tokens, the same token count as the
                        // query, every query token claimed, and no typo. Prefix matches (kind 1)
                        // do not set allTypo, so they still count as full.
                        bool full = toks.Count >= 2 && toks.Count == tokens.Count
                            && TermMatches(string.Join(" ", toks.ToArray()), tokens, all, ref allTypo)
                            && all.Count == tokens.Count && !allTypo;
                        // The first matching phrase is kept unless a later one is exact where the
                        // kept one was a typo, or is full where the kept one was not; otherwise
                        // earlier phrases win.
                        if (best == null || (best.Typo && !typo) || (full && !best.Full)) {
                            best = new FinderMeaning {
                                Id = intent.Id, Typo = typo, Words = used, Term = phrase, Full = full
                            };
                        }
                    }
                }
                // Intents with no matching phrase add nothing.
                if (best != null) found.Add(best);
            }
            // Unlike MatchConcepts, no typo-only pruning is applied, so a typo intent is kept next
            // to exact ones.
            return found;
        }
    }
}
