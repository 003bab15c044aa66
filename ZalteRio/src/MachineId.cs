using System;

namespace ZalteRio
{
    /// <summary>One raw reading from the machine. Success with an empty value means the
    /// source is GENUINELY blank on this machine, and v1 has always hashed blank
    /// identifier parts into the full-set hash - which is why the success flag exists.</summary>
    public struct Reading
    {
        /// <summary>
        /// Ok with an empty Value is a genuinely blank source and still counts in the hash; a
        /// failed reading is different.
        /// </summary>
        public bool Ok;
        public string Value;
        public string Error;

        public static Reading Of(string value)
        {
            Reading r = new Reading();
            r.Ok = true;
            // Null is stored as empty so that a successful reading always has a string value.
            r.Value = value ?? "";
            return r;
        }

        public static Reading Failed(string why)
        {
            Reading r = new Reading();
            r.Ok = false;
            r.Value = "";
            // The error is never null, so ToString always shows a reason.
            r.Error = why ?? "failed";
            return r;
        }

        public override string ToString()
        {
            return Ok ? "ok(" + Value + ")" : "failed(" + Error + ")";
        }
    }

    /// <summary>Version 2 of the machine identifier: a fingerprint PLUS the
    /// human code the cashier reads for binding. Both start with schema -v2-; anything else
    /// (including the legacy 45-char hash) is an M1 value that is compared once and then
    /// replaced on the next identity write.</summary>
    public sealed class MachineId
    {
        public bool FromBinding;     // CPU/motherboard trusted from binding.txt, not a live read
        public bool Ephemeral;       // the strong set was not available even after retry (VM etc.)
        public string Kind = "v1";   // v1 | v2-strong | v2-weak | v2-binding
        public string Source = "full";
        public string Fingerprint = "";
        public string Code = "";
        public bool Bindable = true;
        public string Why = "";
    }
}
