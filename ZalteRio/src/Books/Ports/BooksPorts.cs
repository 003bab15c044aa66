/*
 * Declares the ports that the books code uses to read brand, business identity, point-of-sale
 * days, opening hints, bank statement files, purchasing sources, stock and users, and to keep
 * ledger entries and keyed files per tenant. Every ledger call carries the tenant, and file access
 * also needs a key.
 */
namespace ZalteRio.Books.Ports {
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IBooksDocumentBrand {
        Task<BooksDocumentBrand> Read(string tenant);
    }

    public interface IBooksBusinessIdentity {
        Task<BooksBusinessIdentity> Read(string tenant, string branch);
    }

    public interface IBooksPosSource {
        Task<BooksPosDay> Read(string tenant, string branch, DateTime day);
    }

    public interface IBooksOpeningSource {
        Task<BooksOpeningHints> Read(string tenant);
    }

    public interface IBooksStatementFiles {
        BooksBankPreview Read(byte[] bytes, string name, BooksBankMapping mapping);
    }

    public interface IBooksLedgerStore {
        bool Enabled(string tenant);
        Task<BooksSnapshot> Read(string tenant, DateTimeOffset at);
        /// <summary>
        /// Find and Commit both take a reversal flag, so an entry and its reversal are looked up
        /// and committed separately.
        /// </summary>
        Task<BooksEntry> Find(string tenant, string source, string sourceRef, bool reversal);
        Task<bool> Commit(BooksSnapshot snapshot, BooksEntry entry, bool reversal);
    }

    public interface IBooksPurchasingSource {
        Task<BooksPurchaseSource> Read(string tenant, string kind, string id, string month,
            string branch, string supplier);
    }

    public interface IBooksStock {
        Task<BooksProduct> Product(string tenant, string branch, string id);
        /// <summary>
        /// Products and Page take an after string, which lets callers walk results page by page.
        /// </summary>
        Task<BooksProductPage> Products(string tenant, string branch, string after);
        Task<List<BooksProduct>> Items(string tenant, string branch, IEnumerable<string> ids);
    }

    public interface IBooksUsers {
        Task<BooksUser> Get(string tenant, string id);
        Task<BooksUserPage> Page(string tenant, string after);
    }

    public interface IBooksFiles {
        long MaxBytes { get; }
        /// <summary>
        /// MaxBytes is a single limit, while QuotaBytes varies with the plan string.
        /// </summary>
        long QuotaBytes(string plan);
        string NewKey(string tenant);
        /// <summary>
        /// NewKey returns a wrapped string per tenant. OpenKey turns it into the key bytes that Put
        /// and Get take.
        /// </summary>
        byte[] OpenKey(string tenant, string wrapped);
        Task Put(string tenant, string target, string id, byte[] key, byte[] bytes);
        Task<byte[]> Get(string tenant, string target, string id, byte[] key);
        Task Delete(string tenant, string id);
        /// <summary>
        /// DeleteAll returns an int, while Delete returns nothing.
        /// </summary>
        Task<int> DeleteAll(string tenant);
    }
}
