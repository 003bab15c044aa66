using System;

namespace ZalteRio
{
    // Restock wording the owner alerts share.
    public static class RstText
    {
        // "<product>: <qty> expire in <days> days, worth <value>" — the lot, when known, after a dash.
        public static string ExpiresSoon(string product, string qty, int days, string lot, string value, string locale)
        {
            var line = StockAlertText.T(locale, "rst_t_expires_soon", product, qty, days, value);
            return string.IsNullOrEmpty(lot) ? line : line + " — " + lot;
        }
    }
}
