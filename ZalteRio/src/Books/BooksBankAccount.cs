using System;
using ZalteRio.Suite;

namespace ZalteRio.Books
{
    /// <summary>Bank details recorded against a ledger account.</summary>
    public sealed class BooksBankAccount
    {
        /// <summary>
        /// All fields are empty strings by default.
        /// </summary>
        public string Account="", Bank="", Iban="", Number="", Currency="", LastReconciled="";
        public bool Active=true; public long Version;
    }
}
