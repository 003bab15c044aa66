/*
 * Field-only records for a polled portal command and the result it produces; every string field
 * starts as empty text rather than null, so a reader can test its length without a null check.
 */
namespace ZalteRio
{
    // A command brought by the portal's poll.
    public sealed class PortalCommand
    {
        public string Id = "";
        public string Type = "";
        public string Wrapped = "";
        /// <summary>
        /// Size and Products keep their defaults, zero and false, unless something sets them.
        /// </summary>
        public long Size;
        public bool Products;
        public string Tier = "";
        public string Code = "";
        public string Token = "";
    }

    public sealed class PortalResult
    {
        public string Id = "";
        public string Type = "";
        public string State = "";
        public string Detail = "";
    }
}
