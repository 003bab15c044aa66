using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // Purchasing in packs / cartons.
    //
    // A pack product still stocks in the unit a sale rings up in (a carton
    // of 6 bottles is 6 sellable bottles). What a carton product adds is two
    // numbers on the record -
    //     pack_barcode    the carton's own barcode
    //     pack_size       how many pieces one carton is
    //
    // Receiving X packs of size S therefore means X*S pieces at
    // (pack price / S) a piece.
    public static class Packs
    {
        // The single feature flag.
        public const string Feature = "feat_purchasing";

        /// <summary>
        /// Read from the host on every call, so toggling the flag takes effect immediately.
        /// </summary>
        public static bool Enabled { get { return Host.Features.Feature(Feature); } }

        // Pieces for a quantity of packs; a product without a pack is
        // counted in pieces already.
        public static decimal Pieces(Product p, decimal packs)
        {
            // A null product or one without a pack passes the quantity through unchanged.
            return p == null || !p.HasPack ? packs : packs * p.UnitsPerPack;
        }

        // The pack price taken to pieces, rounded to money.
        public static decimal PieceCost(decimal packCost, decimal unitsPerPack)
        {
            // A unit count of zero or less returns the pack price unchanged, which avoids dividing
            // by zero.
            return unitsPerPack <= 0 ? packCost : Money.Round(packCost / unitsPerPack);
        }

        public static Product FindByPackBarcode(List<Product> products, string code)
        {
            return FindByPackBarcode(products, code, Enabled);
        }

        // A product found by its carton barcode. `enabled` is the feature
        // flag, passed in so the rule can be tested without the host.
        public static Product FindByPackBarcode(List<Product> products, string code, bool enabled)
        {
            // With the feature off, no carton code ever matches.
            if (products == null || Fmt.IsBlank(code) || !enabled) return null;
            code = code.Trim();
            // A code that already matches a piece barcode is never returned
            // here: the carton code must never shadow a direct barcode.
            if (ProductRules.FindByBarcode(products, code) != null) return null;
            foreach (var p in products)
                if (p.Active && p.HasPack && !Fmt.IsBlank(p.PackBarcode)
                    && p.PackBarcode.Trim() == code)
                    return p;
            return null;
        }

        // The scanner proper: the owning product on a carton hit, null
        // otherwise, with the quantity to ring up. Zero is the null case.
        public static bool Scan(List<Product> products, string code,
                                out Product p, out decimal qty)
        {
            p = FindByPackBarcode(products, code);
            // A carton scan rings up one pack's worth of pieces, for example 6 for a six-bottle
            // carton.
            qty = p != null ? p.UnitsPerPack : 0;
            return p != null;
        }

        // A carton code which already belongs to a different product.
        // Returns the owner, or null when the code is free.
        public static Product PackBarcodeOwner(List<Product> products, string code, Product except)
        {
            if (products == null || Fmt.IsBlank(code)) return null;
            code = code.Trim();
            foreach (var p in products)
                if (!object.ReferenceEquals(p, except)
                    && !Fmt.IsBlank(p.PackBarcode) && p.PackBarcode.Trim() == code)
                    return p;
            return null;
        }
    }
}
