using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio
{
    /// <summary>
    /// One legacy system's data, read-only and already in our own terms.
    /// </summary>
    public class LegacySource
    {
        public string File;                 // where it came from
        /// <summary>
        /// Follows File; a bare file name gives an empty folder.
        /// </summary>
        public string Folder { get { return Path.GetDirectoryName(File); } }
        public int Count;
        public DateTime Modified;
        /// <summary>
        /// Held already converted to this program's product form.
        /// </summary>
        public List<Product> Products;      // normalised
        public Dictionary<string, byte[]> Pictures;
    }
}
