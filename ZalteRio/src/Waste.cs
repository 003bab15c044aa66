using System;
namespace ZalteRio
{
    /// <summary>Waste/spoilage: a product written off with a reason. The movement is stamped kind
    /// "waste" and its reference carries the reason (and an optional note) so reports can filter
    /// it. This is the validation and the reference format; the move itself lives at the call sites.</summary>
    public static class Waste
    {
        /// <summary>The built-in write-off reasons.</summary>
        public const string Spoiled = "spoiled", Dropped = "dropped", Expired = "expired", Other = "other";
        public const string ErrBadQty = "bad_qty";
        public const string ErrBadReason = "bad_reason";
        public static readonly string[] Reasons = new string[] { Spoiled, Dropped, Expired, Other };

        /// <summary>A built-in reason, or one of the weighed-waste reasons.</summary>
        public static bool KnownReason(string r) { return Array.IndexOf<string>(Reasons, (r ?? "").Trim().ToLowerInvariant()) >= 0 || WeighWaste.Is(r); }

        /// <summary>"" when the payload is writable; otherwise the code names the gate.</summary>
        public static string Validate(decimal qty, string reason)
        {
            if (qty <= 0) return ErrBadQty;
            if (!KnownReason(reason)) return ErrBadReason;
            return "";
        }

        /// <summary>The movement reference of a write-off: "waste:<reason>" for a clean row, or
        /// "waste:<reason> <note>" when the operator added a note (cleaned — references travel
        /// tab-separated in the movement log).</summary>
        public static string Reference(string reason, string note)
        {
            string r = (reason ?? "").Trim().ToLowerInvariant();
            // A note is cleaned because the reference is stored in a tab-separated log. The reason
            // itself must contain no space, or ReasonOfRef would cut it short.
            return "waste:" + r + (Fmt.IsBlank(note) ? "" : " " + Tsv.Clean(note));
        }

        /// <summary>The reason code INSIDE a waste reference ("waste:spoiled a batch" → spoiled),
        /// WITHOUT the note. "" for anything that is not a waste reference.</summary>
        public static string ReasonOfRef(string reference)
        {
            string r = reference ?? "";
            if (!r.StartsWith("waste:")) return "";
            r = r.Substring(6);
            int sp = r.IndexOf(' ');
            // The first space ends the reason, so a note never leaks into the code.
            return (sp > 0 ? r.Substring(0, sp) : r).Trim().ToLowerInvariant();
        }

        /// <summary>The reason code of a waste movement, from the "waste:" Ref prefix; "other" when a
        /// waste movement's reference lacks the prefix. Null and non-waste kinds answer "".</summary>
        public static string ReasonOf(Movement m)
        {
            if (m == null || m.Kind != "waste") return "";
            string r = m.Ref ?? "";
            // A waste movement with no "waste:" prefix is treated as "other" rather than left
            // blank.
            if (!r.StartsWith("waste:")) return Other;
            r = r.Substring(6);
            int sp = r.IndexOf(' ');
            // Unlike ReasonOfRef, this result is not lowercased.
            return (sp > 0 ? r.Substring(0, sp) : r).Trim();
        }

        /// <summary>The note inside a waste reference ("waste:<reason> <note>") — "" for a write-off
        /// that carried only its reason.</summary>
        public static string NoteOf(Movement m)
        {
            string r = m == null ? "" : (m.Ref ?? "");
            if (!r.StartsWith("waste:")) return "";
            int sp = r.IndexOf(' ');
            // The first space splits the reason from the note; a reference with no space has no
            // note.
            return sp <= 0 ? "" : r.Substring(sp + 1).Trim();
        }

        /// <summary>The display label of a reason; unknown reasons read as "other".</summary>
        public static string Label(string reason)
        {
            if (WeighWaste.Is(reason)) return L.T("wgt_waste_" + reason.Trim().ToLowerInvariant());
            return L.T("waste_" + (KnownReason(reason) ? reason.Trim().ToLowerInvariant() : Other));
        }
    }
}
