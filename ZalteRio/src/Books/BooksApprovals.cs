/*
 * Holds an approval request for a journal entry, together with the rules for when an approval is
 * needed and who may approve or reject it.
 */
using System.Collections.Generic;

namespace ZalteRio.Books
{
    public sealed class BooksApproval
    {
        public long Version = 1;
        public string Id = "", Status = "pending", RequestedBy = "", RequestedAt = "", DecidedAt = "",
            Reason = "", Journal = "";
        public BooksEntry? Entry;
        public List<string> Reviewers = new List<string>();
        public bool Automatic;
    }

    public static class BooksApprovalRules
    {
        /// <summary>
        /// A threshold of zero or less turns approval off; otherwise only totals strictly above the
        /// threshold need one.
        /// </summary>
        public static bool Required(long threshold, long total) => threshold > 0 && total > threshold;
        public static bool Automatic(string? actor) =>
            string.IsNullOrEmpty(actor) || actor == "job" || actor == "suite";

        /// <summary>Neither the requester nor an earlier reviewer may decide; an automatic request
        /// needs two approving reviewers.</summary>
        public static void Decide(BooksApproval? approval, string actor, string decision, string reason)
        {
            // Checks run in this order: an automatic actor, the requester or a repeat reviewer
            // fails first, then a posted or approved request gives bks_retry, then reason and
            // decision are checked. A rejection clears the reviewers. An automatic request stays
            // pending after one approval and becomes approved on the second distinct reviewer.
            if (approval == null || Automatic(actor) || actor == approval.RequestedBy || approval.Reviewers.Contains(actor))
                throw new BooksException("bks_approval_self");
            if (approval.Status == "posted" || approval.Status == "approved") throw new BooksException("bks_retry");
            if (string.IsNullOrWhiteSpace(reason) || reason.Length > 500) throw new BooksException("bks_reason_required");
            if (decision != "approve" && decision != "reject") throw new BooksException("bks_invalid_entry");
            approval.Reason = reason;
            if (decision == "reject") { approval.Reviewers.Clear(); approval.Status = "rejected"; return; }
            approval.Reviewers.Add(actor);
            approval.Status = approval.Reviewers.Count >= (approval.Automatic ? 2 : 1) ? "approved" : "pending";
        }
    }
}
