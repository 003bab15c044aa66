using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>
    /// One product on one transfer. <see cref="Picked"/> is what staff REALLY put in the
    /// boxes; <see cref="Qty"/> is what the ask wanted. <see cref="Received"/> is the part of
    /// <see cref="Sent"/> the destination has signed for, and <see cref="Damaged"/> is the
    /// part it signed for AS BROKEN.
    /// </summary>
    public sealed class WhLine
    {
        public string Pid = "";
        public string Name = "";
        public long Qty;

        /// <summary>What the pickers say they packed.</summary>
        public long Picked;

        /// <summary>Units sent.</summary>
        public long Sent;

        public long Received;
        public long Damaged;

        /// <summary>Over and short at receiving, by line — STORED, not derived.</summary>
        public long Over;
        public long Short;

        /// <summary>Unit cost in piastre-thousandths.</summary>
        public long Cost;

        public bool PickTouched;

        public readonly List<string> PickRefs = new List<string>();
        public readonly List<WhLotPart> Lots = new List<WhLotPart>();
        public readonly List<string> CountRefs = new List<string>();

        public long CountGood;
        public long CountDamaged;

        /// <summary>Sent and neither received, broken nor short — units still on the way.</summary>
        public long InTransit { get { return Math.Max(0, Sent - Received - Damaged - Short); } }
        /// <summary>
        /// Once anyone has picked, the picked count replaces the asked quantity, even when it is 0.
        /// </summary>
        public long ToSend { get { return PickTouched ? Picked : Qty; } }

        /// <summary>Value sent, in piastres.</summary>
        public long Value { get { return Sent * Cost / 1000; } }
    }

    /// <summary>
    /// One discrepancy found on a transfer: short at close, damaged or over. It stays open
    /// until somebody settles it.
    /// </summary>
    public sealed class WhIssue
    {
        public string Pid = "";
        public string Name = "";

        /// <summary>"short", "damaged" or "over"; <see cref="WhFlow.ActionsFor"/> gives
        /// the actions allowed for each.</summary>
        public string Kind = "";

        public long Qty;
        public long Value;

        /// <summary>"open" or "settled".</summary>
        public string State = "open";
        public string Action = "";
        public string By = "";
        public string At = "";
    }
}
