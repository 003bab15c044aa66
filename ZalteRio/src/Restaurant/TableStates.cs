using System.Collections.Generic;

namespace ZalteRio.Restaurant {
    // The guest-visible table work states, and the epoch arithmetic that keeps one table's
    // dining periods from bleeding into each other. Pure: no I/O, no clock.
    public static class TableStates {
        public const string Available = "available", Occupied = "occupied", Checkout = "checkout", Dirty = "dirty";

        // Each observed transition belongs to exactly one dining period.
        public static long NextEpoch(string state, long epoch) { return state == Available || string.IsNullOrEmpty(state) ? epoch + 1 : epoch; }

        // A guest may be seated while the table is available, occupied or at checkout; a dirty
        // table is refused.
        public static bool CanSeat(string state) { return state == Available || state == Occupied || state == Checkout || string.IsNullOrEmpty(state); }

        // What refuses a guest submission, by stable code. `seenEpoch` is the epoch the guest's
        // device was rendered against (-1 when it sent none): a closed table and a replacing
        // dining period are different answers.
        public static string GuestRefusal(string state, long epoch, long seenEpoch) {
            if (string.IsNullOrEmpty(state)) state = Available;
            // A device rendered against a different period is refused before the table state is
            // looked at.
            if (seenEpoch >= 0 && seenEpoch != NextEpoch(state, epoch)) return "visit_closed";
            // A device that sent no epoch gets "table_not_ready"; one that sent a matching epoch
            // is told the visit closed.
            if (state == Dirty) return seenEpoch < 0 ? "table_not_ready" : "visit_closed";
            return "";
        }
    }

    public sealed class TableAssignment {
        public string Spot = "", Primary = "", PrimaryName = "";
        public List<string> Assistants = new List<string>();
        /// <summary>
        /// The assignment is empty only when no primary is set; assistants alone do not fill it.
        /// </summary>
        public bool Empty { get { return string.IsNullOrEmpty(Primary); } }
    }
}
