namespace ZalteRio.Restaurant
{
    using System;
    using System.Collections.Generic;

    /// <summary>Who receives a table's courses while that table is more than
    /// one waiter's life.
    ///
    /// <para>Owner's rule (2026-07-15): two or three hands on a table is a real
    /// dinner and the order goes to all of them; more concurrent waiters than
    /// the assignment covers is an exception and the order goes to every
    /// waiter on duty. A one-waiter shift is the ordinary case and needs none
    /// of this. Pure logic: the host passes whose PIN is signed in right now
    /// (`onDuty`) and who is a waiter (`waiters`), which keeps this testable
    /// without the live session.</para>
    /// </summary>
    public static class ServiceRouting
    {
        /// <summary>
        /// Builds the recipient list for one table's orders. Assigned waiters who are both signed
        /// in and waiters win; otherwise every signed-in waiter, sorted ordinally; otherwise an
        /// empty list with Mode "exception". onDuty and waiters must not be null.
        /// </summary>
        public static RouteResult Route(TableAssignment assignment, ICollection<string> onDuty, ICollection<string> waiters)
        {
            RouteResult r = new RouteResult();
            // A null or Empty assignment skips straight to the all-on-duty branch, the same as an
            // assignment whose waiters are all signed out.
            if (assignment != null && !assignment.Empty)
            {
                // Primary goes first so it leads the recipient list. An assistant who repeats the
                // primary or another assistant is added once, so nobody gets the same order twice.
                List<string> who = new List<string>() { assignment.Primary };
                foreach (string a in assignment.Assistants)
                {
                    if (!who.Contains(a)) { who.Add(a); }
                }
                foreach (string id in who)
                {
                    // Membership in both sets is required: a signed-in PIN that is not a waiter,
                    // or a waiter who is signed out, is dropped. Order follows the assignment,
                    // primary then assistants.
                    if (onDuty.Contains(id) && waiters.Contains(id)) { r.Recipients.Add(id); }
                }
                // Any one assigned waiter on duty is enough to keep the order within the
                // assignment. With Primary and one assistant off duty and one on duty, the result
                // is that one assistant.
                if (r.Recipients.Count > 0) { r.Mode = "assigned"; return r; }
                // Everyone assigned is off duty: fall through rather than
                // dropping the order.
            }
            List<string> all = new List<string>();
            foreach (string id in waiters)
            {
                if (onDuty.Contains(id)) { all.Add(id); }
            }
            // Ordinal sort makes the fallback list independent of the order of the waiters
            // collection, so the same staff always yields the same list. Given "W2", "w1", "W10"
            // the result is "W10", "W2", "w1".
            all.Sort(StringComparer.Ordinal);
            if (all.Count > 0)
            {
                r.Mode = "all_on_duty";
                r.Recipients.AddRange(all);
                return r;
            }
            // No waiter is signed in at all. Recipients stays empty, so the caller has to handle
            // this mode rather than deliver.
            r.Mode = "exception";
            return r;
        }

        /// <summary>"Whose table is this?" on a free-table tile. True when the
        /// holder is a waiter actually signed in right now — a holder who has
        /// clocked out does not get to keep marking the table theirs.</summary>
        public static bool HolderActive(TableAssignment a, ICollection<string> onDuty)
        {
            // Only Primary counts here; an assistant who is signed in does not mark the table as
            // held. Waiter status is not checked, only onDuty membership.
            return a != null && !a.Empty && onDuty.Contains(a.Primary);
        }
    }
}
