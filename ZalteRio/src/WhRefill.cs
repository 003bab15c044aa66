namespace ZalteRio
{
    /// <summary>
    /// One product a shelf needs filling with.
    ///
    /// <para><see cref="OnHand"/> + <see cref="Inbound"/> is the POSITION: the units already
    /// on that shelf plus the units already on the way to it.</para>
    /// </summary>
    public sealed class WhRefill
    {
        public string Pid = "";
        public string Name = "";
        public string Bin = "";
        public string Source = "";
        public long OnHand;
        public long Inbound;
        public long Min;
        public long Max;
        /// <summary>
        /// Units still missing after Position, against the shelf minimum.
        /// </summary>
        public long Need;
        public long SourceHas;
        public long Qty;
        public long Cost;
        public bool Buy;

        /// <summary>
        /// Example: 4 on the shelf and 6 on the way give a position of 10.
        /// </summary>
        public long Position { get { return OnHand + Inbound; } }
    }
}
