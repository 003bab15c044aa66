/*
 * Holds payment constants, enums and ports: sub-invoice state strings, default timeouts and
 * limits, payment kinds and outcomes, terminal states, and interfaces for a payment journal, a
 * secrets lookup and provider HTTP.
 */
namespace ZalteRio {
    using System;
    using System.Collections.Generic;

    public static class SubInvoiceStates {
        public const string Pending = "pending";
        public const string Issued = "issued";
        public const string Paid = "paid";
        public const string Void = "void";
        public const string Refused = "refused";
    }

    public static class PaymentDefaults {
        /// <summary>
        /// Units sit in the names: the first three values are seconds and PollMs is milliseconds.
        /// For example, 300 s spaced at 2000 ms covers 150 polls.
        /// </summary>
        public const int TerminalTimeoutSec = 120;
        public const int QrTimeoutSec = 300;
        public const int ResolveSec = 60;
        public const int PollMs = 2000;
        /// <summary>
        /// The value is ten nines, 9999999999, which exceeds int.MaxValue (2147483647), so it has
        /// to be a long.
        /// </summary>
        public const long MaxAmountMinor = 9999999999L;
    }

    public enum PaymentKind {
        Sale,
        Refund,
        Void
    }

    public enum PaymentOutcome {
        Approved,
        Declined,
        Cancelled,
        Unknown,
        NotSent
    }

    public enum TerminalState {
        Ready,
        Busy,
        Unreachable,
        NotConfigured
    }

    public interface IPaymentJournal {
        PaymentJournalEntry Find(string key);
        /// <summary>
        /// Begin returns a bool, while Save returns nothing. Find looks entries up by a string key.
        /// </summary>
        bool Begin(PaymentJournalEntry e);
        void Save(PaymentJournalEntry e);
        List<PaymentJournalEntry> All();
    }

    public interface IPaymentSecrets {
        /// <summary>
        /// Secrets are looked up by name together with a branch.
        /// </summary>
        string Get(string name, string branch);
    }

    public interface IProviderHttp {
        ProviderResponse Send(ProviderRequest request);
    }
}
