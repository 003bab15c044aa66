// e-invoice docs for non item payments: each advance take, each applied or refunded use,
// and each instalment mark up, each with its own vat and kind. pure helpers here.
using System;
using System.Collections.Generic;
using System.Globalization;
namespace ZalteRio
{
    // one e-invoice doc for an advance take, use or refund, or for an instalment mark up or its void.
    public sealed class EtaAdvanceDoc
    {
        public const string KindSale = "sale";
        public const string KindReturn = "return";
        public const string WhatAdvance = "advance";
        public const string WhatMarkup = "markup";

        public string Key = "";        // take AV:id, use AU:evt, refund AC:evt, mark up MK:plan, void MV:plan
        public string Kind = KindSale; // sale or return
        public string What = WhatAdvance;
        public string Number = "";     // take doc or AV-id, use -Un, refund doc or -Rn, mark up MK-
        public string RefKey = "";     // return only, the key being netted
        public string Doc = "";
        public string At = "";
        public long Gross;
        public long Vat;
        public long RateH;             // vat percent in hundredths
        public string Customer = "";
        public string Name = "";
        public string Phone = "";
        public string Tender = "";
        public string Branch = "";

        public DateTimeOffset Moment
        {
            // An empty or unparseable At gives MinValue, which sorts the doc before every dated
            // one.
            get { DateTimeOffset t; return Stamps.TryParseIso(At, out t) ? t : DateTimeOffset.MinValue; }
        }

        /// <summary>
        /// Gross includes VAT. Gross 11400 with VAT 1400 gives Net 10000, all in minor units.
        /// </summary>
        public long Net { get { return Gross - Vat; } }
        public bool IsReturn { get { return Kind == KindReturn; } }

        public JsonObj ToJson()
        {
            return JsonText.Obj()
                .Set("key", Key).Set("kind", Kind).Set("what", What).Set("number", Number).Set("ref", RefKey)
                .Set("doc", Doc).Set("at", At).Set("gross", Gross).Set("vat", Vat).Set("rate", RateH)
                .Set("cust", Customer).Set("name", Name).Set("phone", Phone).Set("tender", Tender)
                .Set("branch", Branch);
        }

        public static EtaAdvanceDoc FromJson(object o)
        {
            if (o == null) return null;
            var d = new EtaAdvanceDoc
            {
                Key = JsonText.Str(o, "key"), Kind = JsonText.Str(o, "kind"), What = JsonText.Str(o, "what"),
                Number = JsonText.Str(o, "number"), RefKey = JsonText.Str(o, "ref"),
                Doc = JsonText.Str(o, "doc"), At = JsonText.Str(o, "at"),
                Gross = JsonText.Long(o, "gross"), Vat = JsonText.Long(o, "vat"), RateH = JsonText.Long(o, "rate"),
                Customer = JsonText.Str(o, "cust"), Name = JsonText.Str(o, "name"), Phone = JsonText.Str(o, "phone"),
                Tender = JsonText.Str(o, "tender"), Branch = JsonText.Str(o, "branch"),
            };
            // Records without a key or with a gross of 0 or less are dropped as null.
            return d.Key.Length > 0 && d.Gross > 0 ? d : null;
        }
    }

    public static class EtaAdvance
    {
        // doc for taking deposit. null when not advance mode or nothing taken.
        public static EtaAdvanceDoc ForTake(DepositState s)
        {
            if (s == null || !s.Advance || s.Taken <= 0) return null;
            return new EtaAdvanceDoc
            {
                Key = "AV:" + s.Id, Kind = EtaAdvanceDoc.KindSale, What = EtaAdvanceDoc.WhatAdvance,
                Number = Num(s.Doc, s.Id), Doc = s.Doc, At = s.At,
                Gross = s.Taken, Vat = s.Vat, RateH = s.VatPctH,
                Customer = s.Customer, Name = s.Name, Phone = s.Phone, Tender = s.Tender, Branch = s.Branch,
            };
        }

        // doc for one apply or refund event, with the vat recorded for it. null for other kinds.
        public static EtaAdvanceDoc ForEvent(DepositState s, InsDeposit e, int useNo)
        {
            if (s == null || e == null || !s.Advance) return null;
            if (e.Kind != "apply" && e.Kind != "refund") return null;
            // An event with no recorded VAT gets 0, since TryGetValue leaves vat at its default.
            long vat = 0; s.EventVat.TryGetValue(e.Id, out vat);
            if (e.Amount <= 0) return null;
            // A deposit without a document number falls back to AV- and the id cut to 30
            // characters.
            string num = Num(s.Doc, s.Id);
            bool apply = e.Kind == "apply";
            return new EtaAdvanceDoc
            {
                Key = (apply ? "AU:" : "AC:") + e.Id, Kind = EtaAdvanceDoc.KindReturn,
                What = EtaAdvanceDoc.WhatAdvance,
                Number = apply ? num + "-U" + useNo.ToString(CultureInfo.InvariantCulture)
                               : e.Doc.Length > 0 ? e.Doc : num + "-R" + useNo.ToString(CultureInfo.InvariantCulture),
                RefKey = "AV:" + s.Id, Doc = s.Doc, At = e.At,
                Gross = e.Amount, Vat = vat, RateH = s.VatPctH,
                Customer = s.Customer, Name = s.Name, Phone = s.Phone,
                Tender = apply ? "" : e.Tender, Branch = s.Branch,
            };
        }

        // the use doc a pay pass will append, before it is appended: same shape as ForEvent for that event,
        // here so the finance line can be built ahead of the fiscal write.
        public static EtaAdvanceDoc ForUse(DepositState before, string eventId, long amount, long vat, string at)
        {
            if (before == null || !before.Advance || amount <= 0) return null;
            // Use numbers start at 1, so with two earlier applies this use becomes -U3, matching
            // the count Of makes once the event is stored.
            int n = 1;
            foreach (var e in before.Events) if (e.Kind == "apply") n++;
            var ev = new InsDeposit { Id = eventId, Dep = before.Id, Kind = "apply",
                Customer = before.Customer, Amount = amount, At = at, Vat = vat, VatSet = true };
            // A copy holding only this event's VAT, so the live state is not touched. Events is
            // not copied, because ForEvent does not read it.
            var after = new DepositState
            {
                Id = before.Id, Customer = before.Customer, Name = before.Name, Phone = before.Phone,
                Doc = before.Doc, Branch = before.Branch, VatMode = before.VatMode, VatPctH = before.VatPctH,
                Vat = before.Vat, Taken = before.Taken, EventVat = { { eventId, vat } },
            };
            return ForEvent(after, ev, n);
        }

        // doc for instalment mark up. null when the mark up carried no vat.
        public static EtaAdvanceDoc ForMarkup(InsPlan p)
        {
            // Both the taxable amount and the VAT must be positive, or no mark-up doc is built.
            if (p == null || p.FeeVat <= 0 || p.FeeTaxable <= 0) return null;
            return new EtaAdvanceDoc
            {
                Key = "MK:" + p.Id, Kind = EtaAdvanceDoc.KindSale, What = EtaAdvanceDoc.WhatMarkup,
                Number = "MK-" + Short(p.Receipt.Length > 0 ? p.Receipt : p.Id), Doc = p.Receipt, At = p.At,
                Gross = p.FeeTaxable, Vat = p.FeeVat, RateH = p.FeeVatPctH,
                Customer = p.Customer, Name = p.Name, Phone = p.Phone, Branch = p.Branch,
            };
        }

        // doc for a voided mark up. null when there is no mark up doc or the plan is not void.
        public static EtaAdvanceDoc ForMarkupVoid(InsPlan p)
        {
            var doc = ForMarkup(p);
            // A void needs both a mark-up doc and a void time. It reuses the mark-up figures as a
            // return against the MK key, with -V added to the number.
            if (doc == null || !p.IsVoid || p.VoidAt.Length <= 0) return null;
            doc.Key = "MV:" + p.Id; doc.Kind = EtaAdvanceDoc.KindReturn; doc.RefKey = "MK:" + p.Id; doc.Number += "-V"; doc.At = p.VoidAt;
            return doc;
        }

        // docs for every take, use and mark up on book, dated. branch null means all.
        public static List<EtaAdvanceDoc> Of(IEnumerable<DepositState> deposits, IEnumerable<InsPlan> plans, string branch)
        {
            var list = new List<EtaAdvanceDoc>();
            if (deposits != null)
                foreach (var s in deposits)
                {
                    // An empty branch counts as "main" when matched against the filter.
                    if (s == null || !s.Advance || branch != null && Br(s.Branch) != branch) continue;
                    var take = ForTake(s); if (take != null) list.Add(take);
                    var ev = new List<InsDeposit>();
                    foreach (var e in s.Events) if (e.Kind != "take") ev.Add(e);
                    // Uses and refunds are numbered in time order, with ties broken by id, so -Un
                    // numbers stay stable between calls.
                    ev.Sort(delegate(InsDeposit a, InsDeposit b) { int c = a.Moment.CompareTo(b.Moment); return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id); });
                    int n = 0;
                    foreach (var e in ev)
                    {
                        if (e.Kind == "apply") n++;
                        var doc = ForEvent(s, e, n); if (doc != null) list.Add(doc);
                    }
                }
            if (plans != null)
                foreach (var p in plans)
                {
                    if (p == null || branch != null && Br(p.Branch) != branch) continue;
                    var m = ForMarkup(p); if (m != null) list.Add(m);
                    var v = ForMarkupVoid(p); if (v != null) list.Add(v);
                }
            // Final order is by time, then by key, so output is deterministic for equal times.
            list.Sort(delegate(EtaAdvanceDoc a, EtaAdvanceDoc b) { int c = a.Moment.CompareTo(b.Moment); return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key); });
            return list;
        }

        private static string Br(string b) { return string.IsNullOrEmpty(b) ? "main" : b; }
        private static string Num(string doc, string id) { return string.IsNullOrEmpty(doc) ? "AV-" + Short(id) : doc; }
        private static string Short(string s) { s = s ?? ""; return s.Length > 30 ? s.Substring(0, 30) : s; }

        // code: setting first, fallback built from the rin for advance and for mark up.
        public static string ItemCode(ISettings st, string what)
        {
            string key = what == "markup" ? "eta_markup_code" : "eta_advance_code", own = st.Get(key, "").Trim();
            // Without its own setting, the item code is built from the RIN with an -ADVANCE or
            // -INSTALMENT suffix.
            return own.Length > 0 ? own : "EG-" + EtaReceipt.Rin(st) + (what == "markup" ? "-INSTALMENT" : "-ADVANCE");
        }

        public static string Description(EtaAdvanceDoc d)
        {
            return d.What == "markup" ? "زيادة تقسيط - Instalment mark-up" + (d.Doc.Length > 0 ? " " + d.Doc : "")
                                      : "دفعة مقدمة - Advance payment" + (d.Doc.Length > 0 ? " " + d.Doc : "");
        }

        // the invoice or return document.
        public static EtaDocument Build(EtaAdvanceDoc d, ISettings st, Customer c, string previousUuid, string referenceUuid)
        {
            decimal net = Money.FromMinor(d.Net), vat = Money.FromMinor(d.Vat), rate = Money.FromPctHundredths(d.RateH);
            string code = ItemCode(st, d.What);
            return EtaReceipt.BuildLine(d.Number, d.IsReturn, d.Moment.UtcDateTime,
                d.What == "markup" ? "MARKUP" : "ADVANCE", Description(d), code, net, vat, rate, st, c,
                d.Name, d.Phone, d.Tender == "CARD" ? "V" : "C", previousUuid, referenceUuid);
        }
    }
}
