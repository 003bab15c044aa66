/*
 * Implements ILedgerPosting by posting and reversing entries through a ledger store using
 * optimistic retries. PostEntry reads a snapshot, returns an already posted entry for the same
 * source, reference and reversal flag, and otherwise prepares, assigns cost centres and commits. A
 * failed commit triggers a fresh read and another attempt. ReverseEntry finds the original and
 * posts its opposite as a reversal through PostEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalteRio.Suite;
using ZalteRio.Books.Ports;

namespace ZalteRio.Books
{
    public sealed class BooksLedger : ILedgerPosting
    {
        readonly IBooksLedgerStore store; readonly Func<string> ids; readonly Func<DateTimeOffset> now;
        public BooksLedger(IBooksLedgerStore store, Func<string> ids, Func<DateTimeOffset> now) { this.store = store; this.ids = ids; this.now = now; }
        public bool Enabled(string tenant) { return store.Enabled(tenant); }
        public async Task Post(ZalteRio.Suite.PostingRequest request) { await PostEntry(request, "suite", false); }

        public async Task<BooksEntry> PostEntry(ZalteRio.Suite.PostingRequest request, string by, bool reversal,
            string reverses = "", string requestHash = "", IList<string> costCentres = null, bool historical = false)
        {
            if (request == null) throw new BooksException("bks_invalid_entry");
            // A false commit means the snapshot went stale, so each attempt rereads it. Delays run
            // from 2 to 24 ms, and after 12 failures bks_retry is thrown.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                var snap = await store.Read(request.Tenant, request.At);
                // A tenant without books enabled gets null and nothing is posted.
                if (!snap.Enabled) return null;
                var existing = await store.Find(request.Tenant, request.Source, request.SourceRef, reversal);
                // A repeat request returns the stored entry; a hash mismatch is checked only when
                // the caller supplies a hash.
                if (existing != null) { if (requestHash.Length > 0 && existing.RequestHash != requestHash) throw new BooksException("bks_idempotency_mismatch"); return existing; }
                var entry = BooksRules.Prepare(request, snap, ids(), by, reversal);
                BooksCostCentres.Assign(entry, costCentres, snap.CostCentres, reversal);
                entry.Reverses = reverses;
                entry.RequestHash = requestHash; entry.Historical = historical;
                if (await store.Commit(snap, entry, reversal)) return entry;
                await Task.Delay(Math.Min(50, 2 * (attempt + 1)));
            }
            throw new BooksException("bks_retry");
        }

        public async Task Reverse(string tenant, string source, string sourceRef, string reason) { await ReverseEntry(tenant, source, sourceRef, reason, "suite"); }
        public async Task<BooksEntry> ReverseEntry(string tenant, string source, string sourceRef, string reason, string by)
        {
            var snap = await store.Read(tenant, now());
            if (!snap.Enabled) return null;
            var original = await store.Find(tenant, source, sourceRef, false);
            if (original == null) throw new BooksException("bks_not_found");
            // The reversal links to the original by Id, keeps each line's cost centre and the
            // Historical flag, and passes no request hash.
            return await PostEntry(BooksRules.Opposite(original, now(), reason), by, true, original.Id, "",
                original.Lines.Select(l => l.CostCentre).ToList(), original.Historical);
        }
    }
}
