using System.Security.Cryptography.X509Certificates;

namespace ZalteRio
{
    /// <summary>An e-invoicing scheme, selected by a country pack through
    /// <see cref="EInvoice.Of"/>.</summary>
    public interface IEInvoiceScheme
    {
        /// <summary>The scheme's id.</summary>
        string Id { get; }

        /// <summary>The settings page link's own language key.</summary>
        string TitleKey { get; }

        /// <summary>The setting that switches this scheme on.</summary>
        string EnabledKey { get; }
    }

    /// <summary>Egypt's Electronic Invoicing System.</summary>
    public sealed class EtaScheme : IEInvoiceScheme
    {
        public static readonly EtaScheme Instance = new EtaScheme();
        public string Id { get { return "eta"; } }
        public string TitleKey { get { return "r_eta"; } }
        public string EnabledKey { get { return "eta_enabled"; } }
    }

    /// <summary>The host's jurisdiction, asked rather than assumed.</summary>
    public static class EInvoice
    {
        /// <summary>The scheme the country's own pack names, or none.</summary>
        public static IEInvoiceScheme Of(CountryPack c)
        {
            string id = c == null ? "" : c.EInvoiceScheme;
            // Only the "eta" id maps to a scheme. Any other id, or no pack at all, means no
            // scheme.
            return id == "eta" ? (IEInvoiceScheme)EtaScheme.Instance : null;
        }

        /// <summary>The host country's scheme, or none.</summary>
        public static IEInvoiceScheme Current { get { return Of(Host.Country); } }

        /// <summary>True where a scheme exists; false elsewhere.</summary>
        public static bool Available { get { return Current != null; } }
    }
}
