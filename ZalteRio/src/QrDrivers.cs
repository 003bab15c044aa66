/*
 * Registers the Ziina and Fawry QR providers on a PaymentDrivers, each factory wrapping its map
 * and the given transport in an HttpQrDriver per config. It also looks up a fresh map by provider
 * code.
 */
using System;

namespace ZalteRio
{
    // Registration helper for the QR providers (Ziina, Fawry) over the caller's
    // IProviderHttp.
    public static class QrDrivers
    {
        public static PaymentDrivers Add(PaymentDrivers drivers, IProviderHttp http)
        {
            if (drivers == null) { throw new System.ArgumentNullException("drivers"); }
            if (http == null) { throw new System.ArgumentNullException("http"); }
            ZiinaMap ziina = new ZiinaMap();
            FawryMap fawry = new FawryMap();
            // Each factory closes over one map instance and reuses it for every config it is
            // called with.
            drivers.AddQr("ziina", c => new HttpQrDriver(ziina, http, c));
            drivers.AddQr("fawry", c => new HttpQrDriver(fawry, http, c));
            return drivers;
        }

        public static IQrProviderMap Map(string code)
        {
            // Codes are trimmed and lower-cased, so " Fawry " matches; unknown or null codes give
            // null.
            switch ((code ?? "").Trim().ToLowerInvariant())
            {
                case "ziina": return new ZiinaMap();
                case "fawry": return new FawryMap();
                default: return null;
            }
        }
    }
}
