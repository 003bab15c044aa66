/*
 * Builds the dictionaries the weighing screen and the server exchange, and reads that screen's
 * request bodies back into typed objects. Config tells the screen what it can weigh: containers,
 * units, items that may be blended, and per-item settings. Line turns one typed entry into a
 * WeighLine, taking the tared path when a container or tare applies, and LineJson serialises the
 * result. Ask and CartMods read a blend request, BlendJson and FormulaJson describe a built blend
 * and a saved formula, and Words returns a message in both languages. Money crosses the wire as
 * whole numbers via Money.ToMinor, and quantities via Money.ToThousandths.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // السلك بين شاشة الوزن والخادم (شاشة واحدة لا مسارات تتكرّر).
    //
    //   Config  ما تحتاج شاشة الوزن أن تعرفه قبل أن تَزِن (العلب والوحدات والأصناف)
    public static class WeighWire
    {
        public static Dictionary<string, object> Config(WeighConfig cfg,
            IList<Product> products, Func<Product, decimal> priceOf, string lang, bool offline)
        {
            // A missing or disabled config yields only {"on": false}, so the screen receives no
            // containers, units or items.
            if (cfg == null || !cfg.On) return new Dictionary<string, object> { { "on", false } };

            var cont = new List<object>();
            foreach (var c in cfg.Containers)
            {
                // A container with a blank Pid, or a Pid not found among products, leaves p null,
                // so it is sent with priced false and price 0.
                var p = Fmt.IsBlank(c.Pid) ? null : CartPricing.Find(products, c.Pid);
                cont.Add(new Dictionary<string, object> {
                    { "id", c.Id }, { "name", c.Name }, { "kind", c.Kind },
                    { "tare", Money.ToThousandths(c.TareGrams) },
                    { "priced", p != null },
                    { "price", p == null ? 0L : Money.ToMinor(priceOf(p)) }
                });
            }

            var units = new List<object>();
            // Built-in unit codes come first, then the shop's own units. Both are labelled with
            // cfg.Units passed in, so a custom unit can supply its own label.
            foreach (var u in WeighUnits.Codes)
                units.Add(new Dictionary<string, object> { { "code", u }, { "label", WeighUnits.Label(u, lang, cfg.Units) } });
            foreach (var u in cfg.Units)
                units.Add(new Dictionary<string, object> { { "code", u.Code }, { "label", WeighUnits.Label(u.Code, lang, cfg.Units) } });

            // Is any item in the shop set aside for blending? When one is, only those may be
            // mixed; when none is, every measured sellable item is a candidate.
            bool any = false;
            foreach (var x in cfg.Items.Values) if (x.Blend) { any = true; break; }

            var blendables = new List<object>();
            var items = new Dictionary<string, object>();
            if (products != null)
                foreach (var p in products)
                {
                    if (!p.Active || !p.ByWeight) continue;
                    var unit = WeighEntry.ProductUnit(p, cfg.Units);
                    if (!WeighUnits.Measured(unit, cfg.Units)) continue;

                    var it = cfg.Item(p.Id);
                    // If no item is flagged for blending, every item reaching here is offered. If
                    // even one is flagged, only flagged items are offered.
                    if (!any || it.Blend)
                        blendables.Add(new Dictionary<string, object> {
                            { "pid", p.Id }, { "name", p.Name }, { "unit", unit },
                            { "unit_label", WeighUnits.Label(unit, lang, cfg.Units) },
                            { "price", Money.ToMinor(priceOf(p)) }
                        });

                    // The items map gets an entry only for products whose per-item settings are
                    // not empty. "pieces" is true when PieceBase is above zero.
                    if (!it.IsEmpty)
                        items[p.Id] = new Dictionary<string, object> {
                            { "tare", it.Tare }, { "pieces", it.PieceBase > 0 }, { "unit", unit }
                        };
                }

            return new Dictionary<string, object> {
                { "on", true },
                { "template", cfg.Template },
                { "recipe", cfg.BlendRecipe },
                { "fee", !Fmt.IsBlank(cfg.BlendFeePid) && CartPricing.Find(products, cfg.BlendFeePid) != null },
                { "containers", cont },
                { "units", units },
                { "blendables", blendables },
                { "items", items },
                { "offline", offline }
            };
        }

        public static WeighLine Line(Product p, WeighConfig cfg, CountryPack country,
            string text, string container, decimal tareGrams, decimal price, string locale)
        {
            // A null product fails with wgt_err_empty before the text is parsed.
            if (p == null) return WeighLine.Fail("wgt_err_empty");
            var ask = WeighEntry.Parse(text, country, cfg.Units);

            var box = container ?? "";
            var c = cfg.FindContainer(box);
            // A named container must exist. A blank or null container skips the lookup error and
            // relies on the typed tare.
            if (box.Length > 0 && c == null) return WeighLine.Fail("wgt_err_blend_container");

            // A found container's tare overrides the typed tareGrams. A negative typed tare is
            // clamped to 0, which turns taring off.
            decimal tare = c != null ? c.TareGrams : Math.Max(0m, tareGrams);
            // Taring applies only with a positive tare, an entry of kind measure or plain, and a
            // product sold by weight. Everything else goes to WeighEntry.ForProduct with the
            // item's own settings.
            if (tare > 0m && (ask.Kind == "measure" || ask.Kind == "plain") && p.ByWeight)
            {
                if (ask.Amount <= 0m) return WeighLine.Fail("wgt_err_empty");
                var wu = WeighEntry.ProductUnit(p, cfg.Units);
                // A measure entry keeps its own unit, and a plain number is read in the product's
                // unit. Tare is always passed in grams. For example, a plain 500 for an item whose
                // unit is g, in a 120 g box, passes 500, g, 120 and the box name to
                // WeighEntry.Tared.
                return WeighEntry.Tared(ask.Amount, ask.Kind == "measure" ? ask.Unit : wu,
                    tare, "g", c != null ? c.Name : "", p, cfg.Units, locale);
            }
            return WeighEntry.ForProduct(ask, p, cfg.Item(p.Id), price, cfg.Units, locale);
        }

        public static Dictionary<string, object> LineJson(WeighLine l)
        {
            var d = new Dictionary<string, object> {
                { "qty", Money.ToThousandths(l.Qty) }, { "label", Money.ToMinor(l.Label) }, { "note", l.Note }
            };
            // Gross, tare and container are added only when Gross is above zero. Lines with zero
            // gross carry only qty, label and note.
            if (l.Gross > 0m)
            {
                d["gross"] = Money.ToThousandths(l.Gross);
                d["tare"] = Money.ToThousandths(l.Tare);
                d["container"] = l.Container;
            }
            return d;
        }

        // يقرأ جسم الطلب إلى خلاصة واحدة
        public static BlendAsk Ask(object o)
        {
            var a = new BlendAsk();
            a.Name = JsonText.Str(o, "name");
            a.No = JsonText.Int(o, "no", 0);
            // Sizes arrive in thousandths, so a size of 1500 becomes 1.5.
            a.Size = Money.FromThousandths(JsonText.Long(o, "size"));
            a.SizeUnit = JsonText.Str(o, "size_unit");
            a.Container = JsonText.Str(o, "container");
            a.OwnBottle = JsonText.Bool(o, "own_bottle");
            // The fee flag defaults to true when the body omits it.
            a.Fee = JsonText.Bool(o, "fee", true);
            a.FormulaId = JsonText.Str(o, "formula");
            // Each part's qty is in thousandths and its pct is in hundredths, so pct 2550 becomes
            // Percent 25.5.
            foreach (var part in JsonText.Arr(o, "parts"))
                a.Parts.Add(new BlendPart {
                    Pid = JsonText.Str(part, "pid"),
                    Amount = Money.FromThousandths(JsonText.Long(part, "qty")),
                    Unit = JsonText.Str(part, "unit"),
                    Percent = JsonText.Long(part, "pct") / 100m
                });
            return a;
        }

        public static List<string> CartMods(object o)
        {
            var mods = new List<string>();
            // Entries of cart_mods that are not strings are skipped silently.
            foreach (var m in JsonText.Arr(o, "cart_mods"))
                if (m is string s) mods.Add(s);
            return mods;
        }

        public static Dictionary<string, object> BlendJson(IList<Product> products, WeighConfig cfg,
            BlendAsk ask, BlendBuilt b, decimal total, string lang)
        {
            var lines = new List<object>();
            // Each line's single note is wrapped in a one-element picks list.
            foreach (var l in b.Lines)
                lines.Add(new Dictionary<string, object> {
                    { "pid", l.Pid }, { "name", l.Name }, { "unit", l.Unit },
                    { "qty", Money.ToThousandths(l.Qty) }, { "role", l.Role },
                    { "picks", new List<object> { l.Note } }
                });
            // The blend number comes from the request, while size, unit and recipe text come from
            // the built blend.
            return new Dictionary<string, object> {
                { "lines", lines }, { "tag", b.Tag }, { "no", (long)ask.No },
                { "total", Money.ToMinor(total) },
                { "size", Money.ToThousandths(b.Size) },
                { "size_unit", WeighUnits.Label(b.SizeUnit, lang, cfg.Units) },
                { "recipe", Blends.RecipeText(products, b, cfg.Units, lang) }
            };
        }

        public static Dictionary<string, object> FormulaJson(IList<Product> products, WeighConfig cfg, BlendFormula f, string lang)
        {
            var parts = new List<string>();
            foreach (var part in f.Parts)
            {
                var pr = CartPricing.Find(products, part.Pid);
                var nm = pr != null ? pr.Name : part.Pid;
                // A part with Percent above zero renders as "40% name". Otherwise it renders as
                // amount, unit label and name, and a blank unit falls back to the product's unit.
                // A product missing from the list is shown by its Pid.
                parts.Add(part.Percent > 0m
                    ? Fmt.Qty(part.Percent) + "% " + nm
                    : Fmt.Qty(part.Amount) + " " +
                      WeighUnits.Label(Fmt.IsBlank(part.Unit) ? WeighEntry.ProductUnit(pr, cfg.Units) : part.Unit, lang, cfg.Units) + " " + nm);
            }
            return new Dictionary<string, object> {
                { "id", f.Id }, { "name", f.Name }, { "customer", f.Customer }, { "house", f.House },
                { "size", Money.ToThousandths(f.Size) }, { "unit", f.Unit },
                { "unit_label", WeighUnits.Label(f.Unit, lang, cfg.Units) },
                { "container", f.Container },
                { "recipe", string.Join(" + ", parts.ToArray()) }
            };
        }

        // الرسالة بالعربية والإنجليزية معًا
        public static void Words(string code, string arg, out string ar, out string en)
        {
            // A code without a stored text falls back to the code itself, in each language.
            ar = L.Get(code, true) ?? code;
            en = L.Get(code, false) ?? code;
            // The argument fills the texts' format placeholders, and a null argument is treated as
            // empty. If formatting throws, each text stays as it was at that moment.
            try { ar = string.Format(Fmt.Inv, ar, arg ?? ""); en = string.Format(Fmt.Inv, en, arg ?? ""); }
            catch (FormatException) { }
        }
    }
}
