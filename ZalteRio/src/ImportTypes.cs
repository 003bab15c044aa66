using System;

namespace ZalteRio
{
    // Hard limits for everything a file can do to us while it is being read.
    public sealed class ImpLimits
    {
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes, which fits in int arithmetic.
        /// </summary>
        public long MaxFileBytes = 20 * 1024 * 1024;   // ~20 MB
        public int MaxRows = 50000;
        public int MaxColumns = 200;
        /// <summary>
        /// The L suffix makes the product long: 209,715,200 bytes.
        /// </summary>
        public long MaxUnpackedBytes = 200L * 1024 * 1024; // inflated size we will read out of a .xlsx: a zip bomb is tiny and expands hugely
        /// <summary>
        /// For example, a 1 MB compressed entry may inflate to at most 100 MB.
        /// </summary>
        public int MaxRatio = 100;                     // uncompressed/compressed entry ratio we accept
        public int MaxSheets = 40;                     // worksheets we will walk
        /// <summary>
        /// A new instance on every read, so changing one copy never alters another.
        /// </summary>
        public static ImpLimits Default { get { return new ImpLimits(); } }
    }

    // A document the importer could not make sense of. The presentation layer renders Code.
    public sealed class ImpFileException : Exception
    {
        public readonly string Code;
        public readonly object[] Args;
        /// <summary>
        /// The message is the code itself; null args are stored as an empty array.
        /// </summary>
        public ImpFileException(string code, params object[] args) : base(code) { Code = code; Args = args ?? new object[0]; }
        public string Text(string locale) { return ImpText.T(locale, "imp_e_" + Code, Args); }
    }
}
