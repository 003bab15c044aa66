using System.Collections.Generic;

namespace ZalteRio
{
    // A promotion sync: the promotions to write and the ones to delete.
    public sealed class XpSync
    {
        /// <summary>
        /// True when anything is to be written or deleted; an empty sync has nothing to send.
        /// </summary>
        public bool Any { get { return Put.Count > 0 || Delete.Count > 0; } }
        public readonly List<Promotion> Put = new List<Promotion>();
        public readonly List<string> Delete = new List<string>();
    }
}
