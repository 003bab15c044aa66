namespace ZalteRio {
    // WHERE A PAYMENT DECISION STANDS.
    public enum JournalState {
        /// <summary>
        /// Members have no set values, so Sent is 0 and Refunded is 6.
        /// </summary>
        Sent,
        Unknown,
        Approved,
        Committed,
        Closed,
        Unmatched,
        Refunded
    }
}
