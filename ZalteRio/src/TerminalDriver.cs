namespace ZalteRio
{
    public sealed class TerminalCaps
    {
        /// <summary>Our key is accepted and answerable. When false the shop cannot prove what happened and must assume the worst.</summary>
        public bool StatusByKey;
        public bool Refund;
        public bool Void;
        public bool Cancel;

        /// <summary>Usable with no connection.</summary>
        public bool WorksOffline;
    }

    public sealed class TerminalHealth
    {
        public TerminalState State;
        public string TerminalId = "";
        public string Message = "";
        public bool Ready { get { return State == TerminalState.Ready; } }

        public static TerminalHealth Of(TerminalState s) { return new TerminalHealth { State = s }; }
    }
}
