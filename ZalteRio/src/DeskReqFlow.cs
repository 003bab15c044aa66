using System;
using System.Collections.Generic;

namespace ZalteRio
{
    // What can be done with a store's purchase request, step by step.
    //
    // A request that has been sent is not edited by the approvers: it is
    // approved, returned to the store for a change, or rejected.
    public static class DeskReqFlow
    {
        // ---- the three things you can do to a request ------------------------
        public const string ActApprove = "approve";
        public const string ActReturn = "return";
        public const string ActReject = "reject";
        public const string Branch = "*";

        // ---- check -----------------------------------------------------------
        public static string Check(DeskReq r)
        {
            // The first failing rule decides the key, so a request with several faults reports
            // only the earliest. An empty string means it passed.
            if (r == null || r.Lines.Count == 0 || r.Lines.Count > 100) return "lines";
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var l in r.Lines)
            {
                // Quantity must be strictly positive, but a zero cost is allowed and only a
                // negative one is refused.
                if (l.Qty <= 0 || l.Cost < 0) return "qty";
                // A line needs either a product id or a name that is more than whitespace; a named
                // product may carry no name at all.
                if (string.IsNullOrEmpty(l.Pid) && (l.Name ?? "").Trim().Length == 0) return "name";
                // A product id may appear on one line only, compared case-sensitively. Free-text
                // lines without an id are never checked for duplicates.
                if (!string.IsNullOrEmpty(l.Pid) && !seen.Add(l.Pid)) return "product_twice";
            }
            // Needed-by is optional; when given, it must parse, because the parser signals failure
            // with DateTime.MinValue.
            if (!string.IsNullOrEmpty(r.NeededBy) && Fmt.ParseDate(r.NeededBy) == DateTime.MinValue) return "needed_by";
            return "";
        }

        // What the other requests already commit this month, per category. Only
        // approved, quoted and ordered ones commit; a bare request does not.
        public static Dictionary<string, long> Committed(IEnumerable<DeskReq> all, string month, string exceptId)
        {
            var totals = new Dictionary<string, long>(StringComparer.Ordinal);
            if (all == null) return totals;
            foreach (var r in all)
            {
                // The request being sent is left out, so resending it does not count its own
                // earlier figures against itself.
                if (r.Id == exceptId) continue;
                if (r.Month != month) continue;
                if (r.State != "approved" && r.State != "rfq" && r.State != "ordered") continue;
                foreach (var kv in r.Cats())
                {
                    // A missing category reads as 0, so the first request seen for a category
                    // starts its total.
                    long had; totals.TryGetValue(kv.Key, out had);
                    totals[kv.Key] = had + kv.Value;
                }
            }
            return totals;
        }

        // ---- a store sends it ------------------------------------------------
        // Returns "" or the reason key. Sending is also how a store sends a
        // returned request back, after fixing it. Whatever it cost before, the
        // request is checked against the budgets again now.
        public static string Submit(DeskReq r, ProcSettings s, IEnumerable<DeskReq> all, string userId, string name, bool isManager, string at)
        {
            var why = Check(r);
            if (why.Length > 0) return why;
            // Any history means the request was sent before, and a resend is allowed only from the
            // returned state.
            var resent = r.History.Count > 0;
            if (resent && r.State != "returned") return "state";
            // Only the owner or a manager may resend a returned request; the first send has no
            // owner yet to compare against.
            if (resent && r.By != userId && !isManager) return "own";
            if (s == null) s = new ProcSettings();

            r.Note = ReqRules.Clean(r.Note, 300);
            foreach (var l in r.Lines) { l.Name = ReqRules.Clean(l.Name, 120); l.Note = ReqRules.Clean(l.Note, 120); }
            // The month is taken from the time of sending, so a request resent in a later month is
            // checked against that month's budgets.
            r.Month = MonthOf(at);

            // The owner of a request is whoever first sent it.
            if (!resent) { r.At = at; r.By = userId ?? ""; r.ByName = name ?? ""; }

            // Budget results are rebuilt from nothing each send, so flags from an earlier send
            // never linger.
            r.Budgets.Clear();
            r.Budgets.AddRange(ReqRules.Budgets(s, r.Lines, Committed(all, r.Month, r.Id)));
            r.BudgetWarn = false; r.BudgetHard = false;
            foreach (var b in r.Budgets)
            {
                // A hard limit that is over outranks a warning: one hard breach sets BudgetHard
                // and that budget adds no warning.
                if (b.Over && b.Hard) r.BudgetHard = true;
                else if (b.Over) r.BudgetWarn = true;
            }

            // A hard budget breach is passed in so the rule can demand more approval steps. When
            // no steps are needed, the request is approved on the spot.
            r.Steps = ReqRules.StepsNeeded(r.Total, s.RuleFor(Branch), r.BudgetHard);
            // Earlier approvals are wiped, so a resent request starts its approval chain again
            // from the first step.
            r.Decisions.Clear();
            r.State = r.Steps == 0 ? "approved" : "pending";
            r.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "", What = resent ? "sent" : "raised" });
            // The extra "auto" entry records that no person approved it.
            if (r.Steps == 0) r.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "", What = "auto" });
            // Version goes up once per change, even though two history entries may be added.
            r.Version++;
            return "";
        }

        // ---- a manager decides, once per step, each in order ------------------
        // Why the user cannot approve the next step, or "" when they can.
        public static string CannotApprove(DeskReq r, ProcSettings s, string userId, bool isOwner, bool isManager, bool hasRight)
        {
            if (r == null || r.State != "pending") return "state";
            return ReqRules.CannotApprove(s ?? new ProcSettings(), r.Steps, r.Decisions, r.By, userId, isOwner, isManager, hasRight);
        }

        // Whether the user may turn it back or reject it: anyone who may approve
        // the next step, or a manager who did not raise it.
        public static bool MayTurnDown(DeskReq r, ProcSettings s, string userId, bool isOwner, bool isManager, bool hasRight)
        {
            if (r == null || r.State != "pending") return false;
            // A manager who did not raise the request may turn it down even when they cannot
            // approve the current step.
            return CannotApprove(r, s, userId, isOwner, isManager, hasRight).Length == 0 ||
                   (isManager && r.By != userId);
        }

        // Whether the request is waiting on this user's decision.
        public static bool WaitingFor(DeskReq r, ProcSettings s, string userId, bool isOwner, bool isManager, bool hasRight)
        {
            return r != null && r.State == "pending" &&
                   CannotApprove(r, s, userId, isOwner, isManager, hasRight).Length == 0;
        }

        // One manager giving one verdict on the whole request.
        public static string Decide(DeskReq r, ProcSettings s, string action, string userId, string name,
                                    bool isOwner, bool isManager, bool hasRight, string note, string at)
        {
            if (r == null || r.State != "pending") return "state";
            note = ReqRules.Clean(note, 300);
            var noRight = CannotApprove(r, s, userId, isOwner, isManager, hasRight);

            if (action == ActApprove)
            {
                if (noRight.Length > 0) return noRight;
                var step = r.NextStep;
                r.Decisions.Add(new ReqDecision { Step = step, Approve = true, By = userId ?? "", Name = name ?? "", At = at, Note = note });
                // Reaching the required count of approvals moves it to approved. Until then it
                // stays pending for the next step.
                if (r.Approvals >= r.Steps) r.State = "approved";
                r.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "", What = "approved", Note = note });
            }
            else if (action == ActReturn || action == ActReject)
            {
                // Turning down is asked on its own terms rather than by the
                // refusal to approve it.
                if (!MayTurnDown(r, s, userId, isOwner, isManager, hasRight)) return noRight.Length > 0 ? noRight : "right";
                // Saying why is required: a bare "no" tells the store nothing
                // they can act on.
                if (note.Length == 0) return "note";
                if (action == ActReject)
                {
                    // A rejection is logged as a decision on step 0, apart from the numbered
                    // approval steps. A return adds no decision, since resending clears them
                    // anyway.
                    r.Decisions.Add(new ReqDecision { Step = 0, Approve = false, By = userId ?? "", Name = name ?? "", At = at, Note = note });
                    r.State = "rejected";
                }
                else
                {
                    r.State = "returned";
                }
                r.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "", What = action == ActReject ? "rejected" : "returned", Note = note });
            }
            else return "action";
            r.Version++;
            return "";
        }

        // A returned request goes back for a change, not to start over.
        public static bool MayEdit(DeskReq r, string userId, bool isManager)
        {
            return r != null && r.State == "returned" && (r.By == userId || isManager);
        }

        public static string Withdraw(DeskReq r, string userId, string name, bool isManager, string note, string at)
        {
            // A returned request is waiting on the store to fix it, and may be
            // withdrawn just as well as a pending one.
            if (r == null || (r.State != "pending" && r.State != "returned")) return "state";
            // A store user may withdraw only their own request; managers may withdraw any.
            if (r.By != userId && !isManager) return "own";
            r.State = "cancelled";
            r.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "", What = "withdrawn", Note = ReqRules.Clean(note, 300) });
            r.Version++;
            return "";
        }

        // ---- the store records what went to the supplier ---------------------
        // More than one: a request that cannot all come from one supplier is
        // split, and each supplier gets its own order.
        public static string Ordered(DeskReq r, IList<DeskReqOrder> orders, string userId, string name, string at)
        {
            if (r == null || r.State != "approved") return "state";
            if (orders == null || orders.Count == 0) return "orders";
            var numbers = new List<string>();
            // Orders are appended, not replaced, though the approved-state check means this runs
            // only once per request.
            foreach (var o in orders) { r.Orders.Add(o); numbers.Add(o.Number); }
            r.State = "ordered";
            r.History.Add(new ProcEvent { At = at, By = userId ?? "", Name = name ?? "",
                What = "ordered", Note = string.Join(", ", numbers.ToArray()) });
            r.Version++;
            return "";
        }

        // ---- how a request becomes orders ------------------------------------
        // The lines that name a product, grouped by supplier. Lines without one
        // are handed back as text only.
        public static Dictionary<string, List<ReqLine>> Groups(DeskReq r, bool split, string fallback, out List<ReqLine> textOnly)
        {
            textOnly = new List<ReqLine>();
            var enterable = new List<ReqLine>();
            foreach (var l in r.Lines)
            {
                // Lines without a product id cannot go on an order and are handed back to be dealt
                // with by hand.
                if (string.IsNullOrEmpty(l.Pid)) textOnly.Add(l);
                else enterable.Add(l);
            }
            return ReqRules.Split(enterable, split, fallback);
        }

        // ---- the in-tray -----------------------------------------------------
        // The latest version of each request from its log lines, newest first.
        public static List<DeskReq> Latest(IEnumerable<string> lines)
        {
            var latest = new Dictionary<string, DeskReq>(StringComparer.Ordinal);
            if (lines != null) foreach (var line in lines)
            {
                var r = DeskReq.FromJson(line);
                // Later lines overwrite earlier ones for the same id, so the log must be read
                // oldest first for the latest version to win.
                if (r != null) latest[r.Id] = r;
            }
            var out_ = new List<DeskReq>(latest.Values);
            // Newest first by request number, highest number at the top.
            out_.Sort((a, b) => b.No.CompareTo(a.No));
            return out_;
        }

        public static long NextNo(IEnumerable<DeskReq> all)
        {
            long n = 0;
            if (all != null) foreach (var r in all) if (r.No > n) n = r.No;
            // The next number is one past the highest seen, 1 for an empty list. Gaps are never
            // refilled.
            return n + 1;
        }

        public static string MonthOf(string iso)
        {
            // Takes the "yyyy-MM" part of an ISO time, for example "2024-03-15T10:00" gives
            // "2024-03". Shorter or null input gives "".
            return iso == null || iso.Length < 7 ? "" : iso.Substring(0, 7);
        }
    }
}
