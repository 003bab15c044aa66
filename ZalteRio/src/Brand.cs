/*
 * Resolves the shop name shown to users. A non-blank "brand" setting wins, and BrandPack.Name is
 * used when the setting is missing, blank or throws while being read. DesktopTitle swaps in
 * BrandPack.DesktopName only while the name is still that default.
 */
using System;

namespace ZalteRio
{
    public static class Brand
    {
        public static string Name
        {
            get
            {
                try
                {
                    ISettings s = Host.Settings;
                    string v = s != null ? s.Get("brand", "") : "";
                    v = v == null ? "" : v.Trim();
                    return v.Length > 0 ? v : BrandPack.Name;
                }
                catch { return BrandPack.Name; }
            }
        }

        public static string DesktopTitle
        {
            get
            {
                string n = Name;
                return string.Equals(n, BrandPack.Name, StringComparison.Ordinal)
                    ? BrandPack.DesktopName : n;
            }
        }
    }
}
