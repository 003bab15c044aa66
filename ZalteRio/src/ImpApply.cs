using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalteRio
{
    // The two-phase importer — phase two: writing what the checked rows say,
    // in the order the file gives them, one kind of record per import.
    //
    // Then undo: reverse newest first, refuse anything that has moved since,
    // and KEEP what has, named in the batch. A product that has been sold
    // cannot be handed back as though it had never happened, and saying so
    // beats guessing.
    public static class ImpApply
    {
        /// <summary>
        /// Applies the checked records and always returns the batch, failed or not; callers read
        /// Status ("done" or "failed") and Error. The batch is saved before the first write and
        /// again at the end, so a crash mid-run still leaves a record that Undo can work from.
        /// </summary>
        public static ImpBatch Run(ImpSession s, ImpResult checkedRows, IImpStore store,
                                   string user, string fileName, string fileHash, string locale,
                                   Action<int, int> progress)
        {
            var batch = new ImpBatch();
            batch.Id = ImpBatch.NewId();
            batch.Kind = s.Kind;
            batch.FileName = fileName ?? "";
            batch.FileHash = fileHash ?? "";
            batch.By = user ?? "";
            batch.Mode = s.Options.Mode;
            batch.At = Host.Clock.Now;
            // The date the opening entries are stamped with: the operator's
            // date when one was typed, otherwise today.
            batch.OpeningDate = s.Options.OpeningDate > DateTime.MinValue ? s.Options.OpeningDate.Date : Host.Clock.Today;
            batch.Rows = checkedRows.Rows;
            batch.Skipped = checkedRows.Skip;
            store.SaveBatch(batch);
            store.Log("import " + batch.Id + ": " + s.Kind + " from " + batch.FileName
                      + " by " + batch.By + " (" + checkedRows.Records.Count + " rows to apply)");

            // The note an opening entry carries: names the file and the
            // receipt, so running off a ledger printout and asking "what is
            // this 500?" is answerable. The tag is what the UNDO sweep looks
            // for when a touched row has been added to since.
            string reference = "import " + batch.Tag;
            // An opening dated today is stamped with the current time. A back-dated one is stamped
            // at 09:00 on that date, e.g. an opening three days ago posts at 09:00 that day.
            DateTime stamp = batch.OpeningDate.Date == Host.Clock.Today ? Host.Clock.Now : batch.OpeningDate.Date.AddHours(9);
            string note = ImpText.T(locale, "imp_opening_note", Fmt.Date(batch.OpeningDate), batch.Tag);

            int done = 0;
            int total = checkedRows.Records.Count;
            try
            {
            // Masters created or found in this run, keyed by the key their
            // variants carry.
            var masters = new Dictionary<string, Product>(StringComparer.Ordinal);
            // These flags ensure only the books this import touched are written, both at the
            // checkpoints and at the end.
            bool productsTouched = false, customersTouched = false, suppliersTouched = false;
            foreach (ImpRec r in checkedRows.Records)
            {
                done++;
                // A kind outside these four writes nothing, but the row still counts toward done.
                switch (s.Kind)
                {
                    case "products":
                        ApplyProduct(r, batch, store, masters, reference, user);
                        productsTouched = true;
                        break;
                    case "customers":
                        ApplyCustomer(r, batch, store, note, stamp);
                        customersTouched = true;
                        break;
                    case "suppliers":
                        ApplySupplier(r, batch, store, note, stamp);
                        suppliersTouched = true;
                        break;
                    case "stock":
                        ApplyStock(r, batch, store, reference, user);
                        productsTouched = true;
                        break;
                }
                // Save as we go, not at the end. A shop can import ten
                // thousand products, and a file that dies at row 9,000 of
                // ten thousand must not take 8,999 committed rows with it —
                // which is exactly what happens when the writes are one bulk
                // commit at the end. Only the books this import touched.
                if (done % 200 == 0)
                {
                    if (productsTouched) store.SaveProducts();
                    if (customersTouched) store.SaveCustomers();
                    if (suppliersTouched) store.SaveSuppliers();
                    store.SaveBatch(batch);
                    if (progress != null) progress(done, total);
                }
            }
            // This saves the tail after the last checkpoint, e.g. the final 50 of 1,050.
            if (productsTouched) store.SaveProducts();
            if (customersTouched) store.SaveCustomers();
            if (suppliersTouched) store.SaveSuppliers();
            batch.Status = "done";
            }
            catch (Exception ex)
            {
                // Whatever was written is recorded and can be undone; nothing
                // after the failure point ran.
                batch.Status = "failed";
                batch.Error = ex.Message;
                store.Log("import " + batch.Id + " stopped at row " + done + ": " + ex);
                // Save what DID get written before the throw, or a restart
                // loses the lines that had already gone in. Best effort — the
                // original failure is what gets recorded on the batch.
                try { store.SaveProducts(); store.SaveCustomers(); store.SaveSuppliers(); } catch { }
            }
            store.SaveBatch(batch);
            if (progress != null) progress(total, total);
            store.Log("import " + batch.Id + " " + batch.Status + ": added " + batch.Added
                      + ", updated " + batch.Updated + ", balances " + batch.Balances
                      + " (" + batch.Owed.ToString("0.00", CultureInfo.InvariantCulture) + "), stock rows " + batch.StockRows);
            return batch;
        }

        /// <summary>
        /// Invariant culture keeps stored numbers locale-proof: 12.50m is always "12.50", never
        /// "12,50". Restore parses it back the same way, and Current compares in this same form.
        /// </summary>
        static string D(decimal v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>One product row. A master is found by its target or
        /// created, and remembered under its GroupKey so the variants that
        /// follow in the file can be attached to it.</summary>
        static void ApplyProduct(ImpRec r, ImpBatch b, IImpStore store,
                                 Dictionary<string, Product> masters, string reference, string user)
        {
            List<Product> list = store.Products;
            if (r.IsMaster)
            {
                Product m = r.Target.Length > 0
                    ? list.Find(x => x.Id == r.Target) : null;
                if (m == null)
                {
                    m = New(r, list);
                    list.Add(m);
                    b.Items.Add(new ImpUndoItem { Op = "p+", Id = m.Id, Name = m.Name });
                    b.Added++;
                }
                // A later master with the same GroupKey replaces the earlier one for the variants
                // that follow. A master that was found rather than created leaves no undo line,
                // and its row changes nothing on it.
                masters[r.GroupKey] = m;
                return;
            }
            if (r.Action == "add")
            {
                Product parent = null;
                // A variant whose GroupKey names no master seen earlier in this run is added as a
                // standalone product.
                if (r.GroupKey.Length > 0) masters.TryGetValue(r.GroupKey, out parent);
                var v = New(r, list);
                if (parent != null)
                {
                    // Name follows the parent name plus option, so the
                    // picker, the tile and a receipt all read the same way.
                    v.Parent = parent.Id;
                    v.Variant = r.Variant ?? "";
                    v.Name = ProductRules.VariantName(parent, v.Variant);
                    // Category and kitchen routing are inherited from the parent.
                    v.Category = parent.Category;
                    v.Cook = parent.Cook;
                    // The family must sit together in the list, or
                    // ProductRules.Variants and every picker that relies on
                    // it silently finds nothing.
                    int at = list.IndexOf(parent);
                    int j = at + 1;
                    while (j < list.Count && list[j].Parent == parent.Id) j++;
                    if (at < 0) list.Add(v); else list.Insert(j, v);
                }
                else list.Add(v);
                // This is the sum over the row's locations, e.g. 5 + 3 = 8. A row with no
                // locations gives 0 and moves no stock.
                decimal qty = OpeningQty(r);
                if (qty != 0)
                {
                    // A shelf with a quantity and no par defaults its min to
                    // what it was opened with — only when the sheet did not
                    // name one.
                    if (!r.Par.HasValue && v.Par == 0 && qty > 0) v.Par = qty;
                    store.MoveStock(v, qty, "opening", reference + (r.Lot != null ? " lot " + r.Lot : ""), user);
                    b.StockRows++;
                }
                b.Items.Add(new ImpUndoItem { Op = "p+", Id = v.Id, Name = v.Name });
                b.Added++;
            }
            else if (r.Action == "update")
            {
                Product p = list.Find(x => x.Id == r.Target);
                // An update whose target has gone is skipped and not counted.
                if (p == null) return;
                var u = new ImpUndoItem { Op = "p~", Id = p.Id, Name = p.Name };
                foreach (string field in r.Changes)
                {
                    switch (field)
                    {
                        case "price":
                            // Changes is expected to list a field only when its value is present.
                            // .Value on an empty one throws, and Run records that as a failed
                            // batch.
                            u.Before[field] = D(p.Price); p.Price = r.Price.Value; u.Set[field] = D(p.Price); break;
                        case "cost":
                            u.Before[field] = D(p.Cost); p.Cost = r.Cost.Value; u.Set[field] = D(p.Cost); break;
                        case "price2":
                            u.Before[field] = D(p.Price2); p.Price2 = r.Price2.Value; u.Set[field] = D(p.Price2); break;
                        case "name":
                            u.Before[field] = p.Name; p.Name = r.Name; u.Set[field] = p.Name; break;
                        case "altname":
                            u.Before[field] = p.AltName ?? ""; p.AltName = r.AltName; u.Set[field] = p.AltName; break;
                        case "barcode":
                            u.Before[field] = p.Barcode ?? ""; p.Barcode = r.Barcode; u.Set[field] = p.Barcode; break;
                        case "category":
                            u.Before[field] = p.Category ?? "";
                            // A category that exists is used as spelled; a
                            // brand-new one is allowed — so a supplier's list
                            // can introduce its own groupings without anyone
                            // pre-creating them in the app.
                            p.Category = CategoryOf(r.Category, list); u.Set[field] = p.Category; break;
                        case "unit":
                            u.Before[field] = p.Unit ?? ""; p.Unit = r.Unit; u.Set[field] = p.Unit; break;
                        case "description":
                            u.Before[field] = p.Description ?? ""; p.Description = r.Description; u.Set[field] = p.Description; break;
                        case "byweight":
                            u.Before[field] = p.ByWeight ? "1" : "0"; p.ByWeight = r.ByWeight.Value; u.Set[field] = p.ByWeight ? "1" : "0"; break;
                        case "active":
                            u.Before[field] = p.Active ? "1" : "0"; p.Active = r.Active.Value; u.Set[field] = p.Active ? "1" : "0"; break;
                        case "par":
                            u.Before[field] = D(p.Par); p.Par = r.Par.Value; u.Set[field] = D(p.Par); break;
                        case "expiry":
                            u.Before[field] = Fmt.DateOrEmpty(p.Expiry); p.Expiry = r.Expiry; u.Set[field] = Fmt.DateOrEmpty(p.Expiry); break;
                        case "stock":
                            // Dishes are never counted. Through MoveStock so
                            // the movements ledger sees it — and only the
                            // DIFFERENCE is recorded in the batch, so undoing
                            // an opening that had already been followed by
                            // real sales keeps the sales.
                            if (!DishStock.IsDish(p, Recipes.On))
                            {
                                decimal qty = OpeningQty(r);
                                // Only the difference moves. For example, the sheet says 12 and
                                // the shelf holds 9, so +3 is posted and After records 12.
                                decimal delta = qty - p.Stock;
                                if (delta != 0)
                                {
                                    u.Delta = delta;
                                    store.MoveStock(p, delta, "opening",
                                        reference + (r.Lot != null ? " lot " + r.Lot : ""), user);
                                    u.After = p.Stock;
                                    // The sheet's own par, if given, is applied through the "par"
                                    // change instead. Before records "0" so undo can clear what
                                    // was set here.
                                    if (p.Par == 0 && p.Stock > 0 && !r.Par.HasValue)
                                    {
                                        // A deliberately set min wins.
                                        u.Before["par"] = D(decimal.Zero);
                                        p.Par = p.Stock; u.Set["par"] = D(p.Par);
                                    }
                                    b.StockRows++;
                                }
                            }
                            break;
                    }
                }
                b.Items.Add(u);
                // Counted even when no field actually changed.
                b.Updated++;
            }
        }

        static decimal OpeningQty(ImpRec r)
        {
            decimal n = 0;
            foreach (decimal q in r.Stocks.Values) n += q;
            return n;
        }

        static Product New(ImpRec r, List<Product> list)
        {
            var p = new Product();
            p.Id = Ids.New();
            // Nulls defaulted, the same rule for every field.
            p.Name = r.Name ?? "";
            p.AltName = r.AltName ?? "";
            p.Barcode = r.Barcode ?? "";
            // A null category becomes General directly; anything else, including empty, goes
            // through CategoryOf.
            p.Category = r.Category != null ? CategoryOf(r.Category, list) : "General";
            p.Price = r.Price ?? 0;
            p.Cost = r.Cost ?? 0;
            p.Price2 = r.Price2 ?? 0;
            p.Unit = r.Unit ?? "";
            p.ByWeight = r.ByWeight ?? false;
            p.Description = r.Description ?? "";
            p.Active = r.Active ?? true;
            p.Par = r.Par ?? 0;
            // The importer only sets it when the sheet said something; a
            // first-seen product with an omitted Expiry column stays NONE
            // (0001-01-01), not "the epoch's birthday".
            if (r.Expiry > DateTime.MinValue) p.Expiry = r.Expiry;
            p.Cook = ProductRules.InferCook(p.Category);
            // A weight item has no whole pack.
            if (!p.ByWeight) p.Par = Math.Truncate(p.Par);
            return p;
        }

        /// <summary>Reconciles a typed category with the catalogue: when it
        /// matches a standard category (English or the app's own language)
        /// the canonical English name is stored; a brand-new name is allowed
        /// as-is; empty falls back to General.</summary>
        static string CategoryOf(string typed, List<Product> list)
        {
            string c = (typed ?? "").Trim();
            // Standard names are tried first, both as shown in the app's language and in English,
            // and the English form is returned. Only after that does an existing category keep its
            // stored spelling.
            foreach (string std in new[] { "Food", "Beverages", "Snacks", "Sweets", "Essentials", "General" })
            {
                if (ProductIO.Same(L.Cat(std), c) || ProductIO.Same(std, c)) return std;
            }
            foreach (string existing in ProductRules.Categories(list))
            {
                if (ProductIO.Same(existing, c)) return existing;
            }
            return c.Length > 0 ? c : "General";
        }

        static void ApplyCustomer(ImpRec r, ImpBatch b, IImpStore store, string note, DateTime time)
        {
            Customer c;
            if (r.Action == "add")
            {
                c = new Customer();
                c.Id = Ids.New();
                c.Name = r.Name;
                // A first-seen customer with an OMITTED Phone column gets NO
                // phone, never an invented one.
                c.Phone = r.Phone ?? "";
                c.Note = r.Note ?? "";
                c.TaxNo = r.TaxNo ?? "";
                store.Customers.Add(c);
                b.Items.Add(new ImpUndoItem { Op = "c+", Id = c.Id, Name = c.Name });
                b.Added++;
            }
            else if (r.Action == "update")
            {
                c = store.Customers.Find(x => x.Id == r.Target);
                if (c == null) return;
                var u = new ImpUndoItem { Op = "c~", Id = c.Id, Name = c.Name };
                if (r.Changes.Contains("phone")) { u.Before["phone"] = c.Phone ?? ""; c.Phone = r.Phone; u.Set["phone"] = c.Phone; }
                if (r.Changes.Contains("note")) { u.Before["note"] = c.Note ?? ""; c.Note = r.Note; u.Set["note"] = c.Note; }
                if (r.Changes.Contains("taxno")) { u.Before["taxno"] = c.TaxNo ?? ""; c.TaxNo = r.TaxNo; u.Set["taxno"] = c.TaxNo; }
                if (u.Before.Count > 0) b.Items.Add(u);
                // Counted as updated even when none of the three fields was listed. The undo line
                // is only added when something was changed.
                b.Updated++;
            }
            else return;

            // A balance the customer came in already owing posts through the
            // ledger as an opening CHARGE. The entry is named with the file
            // and batch, in the shop's own language, so running off a printed
            // ledger answers "what is this?" — and the note is what the undo
            // sweep looks for when that customer has been charged since.
            if (r.PostBalance && r.Balance.HasValue && r.Balance > 0)
            {
                // Pending changes to the customer are written out before the
                // charge is posted against it.
                store.SaveCustomers();
                store.AppendCredit(c, r.Balance.Value, note, time);
                // Ref is the exact note the ledger entry carries. Undo matches on it to find that
                // one entry.
                b.Items.Add(new ImpUndoItem { Op = "cb", Id = c.Id, Name = c.Name, Amount = r.Balance.Value, Ref = note });
                b.Balances++;
                b.Owed += r.Balance.Value;
            }
        }

        static void ApplySupplier(ImpRec r, ImpBatch b, IImpStore store, string note, DateTime time)
        {
            Supplier s;
            if (r.Action == "add")
            {
                s = new Supplier();
                s.Id = Ids.New();
                s.Name = r.Name;
                // Omitted Phone = NONE, never a callable number invented for
                // a supplier that never had one.
                s.Phone = r.Phone ?? "";
                s.Note = r.Note ?? "";
                store.Suppliers.Add(s);
                b.Items.Add(new ImpUndoItem { Op = "s+", Id = s.Id, Name = s.Name });
                b.Added++;
            }
            else if (r.Action == "update")
            {
                s = store.Suppliers.Find(x => x.Id == r.Target);
                if (s == null) return;
                var u = new ImpUndoItem { Op = "s~", Id = s.Id, Name = s.Name };
                if (r.Changes.Contains("phone")) { u.Before["phone"] = s.Phone ?? ""; s.Phone = r.Phone; u.Set["phone"] = s.Phone; }
                if (r.Changes.Contains("note")) { u.Before["note"] = s.Note ?? ""; s.Note = r.Note; u.Set["note"] = s.Note; }
                if (u.Before.Count > 0) b.Items.Add(u);
                b.Updated++;
            }
            else return;

            if (r.PostBalance && r.Balance.HasValue && r.Balance > 0)
            {
                // Pending supplier changes are written out before the payable is posted against
                // the supplier.
                store.SaveSuppliers();
                store.AppendPayable(s, r.Balance.Value, note, time);
                b.Items.Add(new ImpUndoItem { Op = "sb", Id = s.Id, Name = s.Name, Amount = r.Balance.Value, Ref = note });
                b.Balances++;
                b.Owed += r.Balance.Value;
            }
        }

        static void ApplyStock(ImpRec r, ImpBatch b, IImpStore store, string reference, string user)
        {
            Product p = store.Products.Find(x => x.Id == r.Target);
            if (p == null) return;
            // Quantities sum across the row's locations; dishes are never
            // counted.
            decimal qty = OpeningQty(r);
            decimal delta = qty - p.Stock;
            // A dish gets no stock movement, but a new cost or expiry is still applied.
            if (DishStock.IsDish(p, Recipes.On)) delta = 0;
            var u = new ImpUndoItem { Op = "st", Id = p.Id, Name = p.Name };
            // Cost is recorded only when it differs, so an unchanged cost never makes the line
            // look changed at undo.
            if (r.Cost.HasValue && r.Cost.Value != p.Cost)
            { u.Before["cost"] = D(p.Cost); p.Cost = r.Cost.Value; u.Set["cost"] = D(p.Cost); }
            if (r.Expiry > DateTime.MinValue)
            { u.Before["expiry"] = Fmt.DateOrEmpty(p.Expiry); p.Expiry = r.Expiry; u.Set["expiry"] = Fmt.Date(r.Expiry); }
            if (delta != 0)
            {
                u.Delta = delta;
                store.MoveStock(p, delta, "opening",
                    reference + (r.Lot != null ? " lot " + r.Lot : ""), user);
                u.After = p.Stock;
                if (p.Par == 0 && p.Stock > 0)
                {
                    u.Before["par"] = D(decimal.Zero); p.Par = p.Stock; u.Set["par"] = D(p.Par);
                }
            }
            // Added and counted even when nothing changed. Such a line restores nothing at undo
            // and is not counted as undone.
            b.Items.Add(u);
            b.Updated++;
            b.StockRows++;
        }

        // --- undo -----------------------------------------------------------

        /// <summary>Takes an applied batch back, within a day of it running.
        /// Each line is undone only if nothing has touched it since; anything
        /// that has is KEPT and named, so the answer to "undone" is never a
        /// lie about what the books contain now.</summary>
        public static bool Undo(ImpBatch b, IImpStore store, string user, string locale)
        {
            // Nothing is touched when the batch can no longer be undone.
            if (!b.CanUndo(Host.Clock.Now)) return false;
            DateTime since = b.At;
            List<CreditEntry> credit = null;
            List<PayableEntry> payables = null;
            var dropCustomerNotes = new HashSet<string>(StringComparer.Ordinal);
            var dropSupplierNotes = new HashSet<string>(StringComparer.Ordinal);
            List<Product> list = store.Products;
            bool products = false, customers = false, suppliers = false;
            int undone = 0;

            // Newest first.
            for (int i = b.Items.Count - 1; i >= 0; i--)
            {
                ImpUndoItem u = b.Items[i];
                switch (u.Op)
                {
                    case "p+":
                    {
                        // Added — take it back off the shelf, but only if the
                        // shop has not kept going on it: a sale or a move
                        // since this import ran, or a variant built on it.
                        Product p = list.Find(x => x.Id == u.Id);
                        if (p == null) break;
                        // Any sale or movement since the batch ran keeps the product.
                        if (store.ProductUsedSince(p.Id, since))
                            Keep(b, locale, p.Name, "imp_kept_sold");
                        else if (list.Exists(x => x.Parent == p.Id))
                            Keep(b, locale, p.Name, "imp_kept_variants");
                        else
                        {
                            // The shelf is zeroed with a "delete" movement before removal, so the
                            // movements ledger still sums to what the shelf held.
                            if (p.Stock != 0) store.MoveStock(p, -p.Stock, "delete",
                                "import " + b.Tag + " undone", user);
                            list.Remove(p);
                            products = true; undone++;
                        }
                        break;
                    }
                    case "p~":
                    case "st":
                    {
                        Product p = list.Find(x => x.Id == u.Id);
                        if (p == null) break;
                        // Stock first. The shelf has only ONE quantity per
                        // product, and it is THIS import's delta that moved
                        // it — not a sale. So "sales since the batch ran"
                        // cannot be the test here: it names what this very
                        // apply just did, and an untouched stock opening
                        // would always look kept. The test is the same
                        // closed difference the undo is reversing by: if the
                        // shelf already reads something other than what the
                        // batch left there, stock moved after it (a sale, a
                        // movement, another opening) and reversing this by
                        // subtracting its own delta would take back that
                        // later one or go negative — so it is KEPT, named.
                        if (u.Delta != 0)
                        {
                            // Example: the shelf read 4, the sheet said 10, so Delta is 6 and
                            // After is 10. Undo moves -6 only while the shelf still reads 10 and
                            // nothing has used the product since. A sale of 1 leaves 9, and the
                            // line is kept.
                            if (p.Stock != u.After || store.ProductUsedSince(p.Id, since))
                                Keep(b, locale, p.Name, "imp_kept_stock");
                            else
                            {
                                store.MoveStock(p, -u.Delta, "opening",
                                    "import " + b.Tag + " undone", user);
                                products = true;
                            }
                        }
                        // Every field the batch set must still read exactly as it was set. A
                        // single difference keeps the whole line, and no field is restored.
                        // Current must render values the same way the apply path wrote them into
                        // Set, or untouched lines would look changed.
                        bool changed = false;
                        foreach (var kv in u.Before)
                            if (Current(p, kv.Key) != (u.Set.ContainsKey(kv.Key) ? u.Set[kv.Key] : null))
                                { changed = true; break; }
                        if (changed) { Keep(b, locale, p.Name, "imp_kept_changed"); break; }
                        // This includes a par the stock path set from zero. Its Before is "0", so
                        // par goes back to unset.
                        foreach (var kv in u.Before) Restore(p, kv.Key, kv.Value);
                        if (u.Before.Count > 0) { products = true; undone++; }
                        break;
                    }
                    case "cb":
                    {
                        // The entry this import left on the ledger. It comes
                        // out first — as the line it is — and the customer is
                        // only removed behind it.
                        if (credit == null) credit = store.LoadCredit();
                        if (CustomerUsed(u.Id, u.Ref, credit, store, since))
                            Keep(b, locale, u.Name, "imp_kept_account");
                        else
                        {
                            dropCustomerNotes.Add(u.Id + "\u0001" + u.Ref);
                            undone++;
                        }
                        break;
                    }
                    case "c+":
                    {
                        Customer c = store.Customers.Find(x => x.Id == u.Id);
                        if (c == null) break;
                        if (credit == null) credit = store.LoadCredit();
                        if (CustomerUsed(c.Id, null, credit, store, since))
                        {
                            // When the "cb" line already named this customer, it is not named
                            // twice. The StartsWith pattern has to match the "name — reason" form
                            // Keep writes.
                            if (!b.Kept.Exists(x => x.StartsWith(c.Name + " — ")))
                                Keep(b, locale, c.Name, "imp_kept_account");
                            // A kept customer keeps the opening charge too. The drop queued by the
                            // "cb" line is withdrawn, so the ledger still shows what they owe.
                            dropCustomerNotes.RemoveWhere(x => x.StartsWith(c.Id + "\u0001"));
                        }
                        else
                        {
                            store.Customers.Remove(c);
                            customers = true; undone++;
                        }
                        break;
                    }
                    case "c~":
                    {
                        Customer c = store.Customers.Find(x => x.Id == u.Id);
                        if (c == null) break;
                        // A change to any of the fields since the batch ran
                        // keeps the line.
                        if ((u.Set.ContainsKey("phone") && c.Phone != u.Set["phone"])
                            || (u.Set.ContainsKey("note") && c.Note != u.Set["note"])
                            || (u.Set.ContainsKey("taxno") && c.TaxNo != u.Set["taxno"]))
                            Keep(b, locale, c.Name, "imp_kept_changed");
                        else
                        {
                            if (u.Before.ContainsKey("phone")) c.Phone = u.Before["phone"];
                            if (u.Before.ContainsKey("note")) c.Note = u.Before["note"];
                            if (u.Before.ContainsKey("taxno")) c.TaxNo = u.Before["taxno"];
                            customers = true; undone++;
                        }
                        break;
                    }
                    case "sb":
                    {
                        if (payables == null) payables = store.LoadPayables();
                        if (SupplierUsed(u.Id, u.Ref, payables, store, since))
                            Keep(b, locale, u.Name, "imp_kept_account");
                        else
                        {
                            dropSupplierNotes.Add(u.Id + "\u0001" + u.Ref);
                            undone++;
                        }
                        break;
                    }
                    case "s+":
                    {
                        Supplier s = store.Suppliers.Find(x => x.Id == u.Id);
                        if (s == null) break;
                        if (payables == null) payables = store.LoadPayables();
                        if (SupplierUsed(s.Id, null, payables, store, since))
                        {
                            if (!b.Kept.Exists(x => x.StartsWith(s.Name + " — ")))
                                Keep(b, locale, s.Name, "imp_kept_account");
                            // Same rule as for customers: a kept supplier keeps its opening
                            // invoice.
                            dropSupplierNotes.RemoveWhere(x => x.StartsWith(s.Id + "\u0001"));
                        }
                        else
                        {
                            store.Suppliers.Remove(s);
                            suppliers = true; undone++;
                        }
                        break;
                    }
                    case "s~":
                    {
                        Supplier s = store.Suppliers.Find(x => x.Id == u.Id);
                        if (s == null) break;
                        if ((u.Set.ContainsKey("phone") && s.Phone != u.Set["phone"])
                            || (u.Set.ContainsKey("note") && s.Note != u.Set["note"]))
                            Keep(b, locale, s.Name, "imp_kept_changed");
                        else
                        {
                            if (u.Before.ContainsKey("phone")) s.Phone = u.Before["phone"];
                            if (u.Before.ContainsKey("note")) s.Note = u.Before["note"];
                            suppliers = true; undone++;
                        }
                        break;
                    }
                }
            }
            // The opening ledger lines are dropped before the customer and
            // supplier rows are saved, so nothing is left referring to a
            // removed record.
            if (dropCustomerNotes.Count > 0)
                store.DropCredit(e => e.Type == "CHARGE" && e.ReceiptNo == 0
                    && dropCustomerNotes.Contains(e.CustomerId + "\u0001" + e.Note));
            if (dropSupplierNotes.Count > 0)
                store.DropPayables(e => e.Type == "INVOICE" && dropSupplierNotes.Contains(e.SupplierId + "\u0001" + e.Note));

            if (products) store.SaveProducts();
            if (customers) store.SaveCustomers();
            if (suppliers) store.SaveSuppliers();
            // Marked undone even if every line was kept; UndoneCount and Kept tell the two apart.
            b.Status = "undone";
            b.UndoneAt = Host.Clock.Now;
            b.UndoneCount = undone;
            store.SaveBatch(b);
            store.Log("import " + b.Id + " undone by " + user + ": " + undone + " taken back, "
                      + b.Kept.Count + " kept");
            return true;
        }

        static void Keep(ImpBatch b, string locale, string name, string why)
        {
            b.Kept.Add(name + " — " + ImpText.T(locale, why));
        }

        /// <summary>Whether the ledger holds something against the customer,
        /// or a sale names them since the batch ran. The import's own opening
        /// note is not a "use" of its own batch.</summary>
        static bool CustomerUsed(string id, string ourNote, List<CreditEntry> credit,
                                 IImpStore store, DateTime since)
        {
            foreach (CreditEntry e in credit)
            {
                if (e.CustomerId != id) continue;
                // Only receipt-less CHARGE entries can be an import opening. Within those, the
                // "cb" check skips just its own note, while the "c+" check skips any note ending
                // in a batch tag.
                if (e.Type == "CHARGE" && e.ReceiptNo == 0
                    && (ourNote == null ? IsImportNote(e.Note) : e.Note == ourNote)) continue;
                // This time filter applies only when checking a batch's own opening entry. Entries
                // older than the batch, with a minute's margin, came before it and do not block
                // the charge's removal. For a customer this import created (ourNote null), any
                // non-import entry at all counts as use.
                if (ourNote != null && e.Time < since.AddMinutes(-1)) continue;
                return true;
            }
            return store.CustomerOnSaleSince(id, since);
        }

        static bool SupplierUsed(string id, string ourNote, List<PayableEntry> payables,
                                 IImpStore store, DateTime since)
        {
            foreach (PayableEntry e in payables)
            {
                if (e.SupplierId != id) continue;
                if (e.Type == "INVOICE"
                    && (ourNote == null ? IsImportNote(e.Note) : e.Note == ourNote)) continue;
                if (ourNote != null && e.Time < since.AddMinutes(-1)) continue;
                return true;
            }
            return store.SupplierDeliveredSince(id, since);
        }

        /// <summary>An entry this app wrote for an import opening ends with
        /// the batch tag, optionally in parentheses. That note belongs to the
        /// import that posted it.</summary>
        static bool IsImportNote(string note)
        {
            // The note must end in '#' followed by five letters or digits, optionally closed by
            // ')' and then spaces. "Opening (#Ab12Z)" matches; "Opening #Ab12" does not.
            return !string.IsNullOrEmpty(note)
                   && Regex.IsMatch(note, @"#[0-9A-Za-z]{5}\)?\s*$");
        }

        /// <summary>
        /// Returns null for a field it does not know. That only matches a Before key with no Set
        /// entry.
        /// </summary>
        static string Current(Product p, string field)
        {
            switch (field)
            {
                case "price": return D(p.Price);
                case "cost": return D(p.Cost);
                case "price2": return D(p.Price2);
                case "name": return p.Name;
                case "altname": return p.AltName ?? "";
                case "barcode": return p.Barcode ?? "";
                case "category": return p.Category ?? "";
                case "unit": return p.Unit ?? "";
                case "description": return p.Description ?? "";
                case "byweight": return p.ByWeight ? "1" : "0";
                case "active": return p.Active ? "1" : "0";
                case "par": return D(p.Par);
                case "expiry": return Fmt.DateOrEmpty(p.Expiry);
                default: return null;
            }
        }

        static void Restore(Product p, string field, string v)
        {
            decimal n;
            // A failed parse leaves n at 0, so an unreadable number restores as zero. Text fields
            // ignore n.
            decimal.TryParse(v ?? "", System.Globalization.NumberStyles.Number,
                             System.Globalization.CultureInfo.InvariantCulture, out n);
            switch (field)
            {
                case "price": p.Price = n; break;
                case "cost": p.Cost = n; break;
                case "price2": p.Price2 = n; break;
                case "name": p.Name = v; break;
                case "altname": p.AltName = v; break;
                case "barcode": p.Barcode = v; break;
                case "category": p.Category = v; break;
                case "unit": p.Unit = v; break;
                case "description": p.Description = v; break;
                case "byweight": p.ByWeight = v == "1"; break;
                case "active": p.Active = v == "1"; break;
                case "par": p.Par = n; break;
                case "expiry": p.Expiry = Fmt.ParseDate(v); break;
            }
        }
    }
}
