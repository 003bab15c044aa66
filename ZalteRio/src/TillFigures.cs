using System;

namespace ZalteRio
{
    // Receipt arithmetic a register does itself.
    public static class TillFigures
    {
        // Whether a stored line price is one the product's prices allow, with
        // any modifier surcharge added.
        public static bool PriceFits(decimal linePrice, decimal price, decimal salePrice, decimal price2, string level, string groups, string lineMods)
        {
            // A choice-group surcharge is added to each allowed price.
            decimal extra = 0;
            if (!Fmt.IsBlank(groups))
            {
                string label, member;
                decimal charge;
                // A non-empty result from Resolve means the chosen modifiers are not a valid
                // choice; the line is accepted without a price check.
                if (ModifierChoice.Resolve(groups,
                    ModifierChoice.Split(lineMods), out label, out charge, out member).Length > 0) return true;
                extra = charge;
            }
            if (linePrice == price + extra) return true;
            // The sale price counts only while it is above zero and below the regular price.
            if (salePrice > 0 && salePrice < price && linePrice == salePrice + extra) return true;
            // The second price applies only at level "W".
            if (level == "W" && price2 > 0 && linePrice == price2 + extra) return true;
            return false;
        }

        // The transaction charges' rounding basis — VAT percent, VAT
        // rule, service percent — as VAT|mode|service.
        public static string ChargesKey(decimal vatPercent, bool vatAdded, decimal servicePercent)
        {
            // Negative percents count as zero, so the key never holds a negative value.
            long vat = Money.ToPctHundredths(Math.Max(0, vatPercent));
            long svc = Money.ToPctHundredths(Math.Max(0, servicePercent));
            // The VAT rule is written only when VAT applies; e.g. 5% added and no service gives
            // "500|added|0" if hundredths are stored.
            return vat.ToString(Fmt.Inv) + "|" + (vat > 0 ? (vatAdded ? "added" : "included") : "-")
                + "|" + svc.ToString(Fmt.Inv);
        }

        public static string ChargesKey(Sale s)
        {
            return s == null ? "" : ChargesKey(s.VatPercent, s.VatAdded, s.ServicePercent);
        }

        public static string ChargesKey(Func<string, string> setting)
        {
            decimal vat = Fmt.ParseMoney(setting("vat_percent") ?? "0", 0);
            string fsRaw = (setting("feat_service") ?? "").Trim().ToLowerInvariant();
            // Service counts only when its feature flag is on; otherwise it is zero whatever its
            // percent.
            bool feats = fsRaw == "1" || fsRaw == "true" || fsRaw == "yes";
            decimal svc = feats ? Fmt.ParseMoney(setting("service_percent") ?? "0", 0) : 0;
            return ChargesKey(vat, (setting("vat_mode") ?? "") == "added", svc);
        }
    }
}
