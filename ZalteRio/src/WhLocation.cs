namespace ZalteRio
{
    /// <summary>
    /// A shelf or back-room position. A branch's own location has
    /// <see cref="Id"/> == <see cref="Branch"/>.
    /// </summary>
    public sealed class WhLocation
    {
        public string Id = "";
        public string Branch = "";

        /// <summary>May be empty on the branch's own location.</summary>
        public string Name = "";

        public string Kind = "floor";
        public bool Active = true;

        /// <summary>
        /// Where stock put here comes FROM by default. Empty = no default source.
        /// </summary>
        public string Source = "";

        public string Supplier = "";
        public string BranchName = "";

        public string Key
        {
            // Every stock row for this location is found through this key, so changing Id or
            // Branch moves the shelf to a different stock key.
            get { return WhKeys.StockKey(Branch, Id); }
        }

        public bool IsBranchOwn
        {
            get { return Id == Branch; }
        }

        /// <summary>"" when the location is writable, else the field that decided it.</summary>
        public string Check()
        {
            // Only the branch's own location may go without a name; whitespace alone counts as no
            // name.
            if ((Name ?? "").Trim().Length == 0 && !IsBranchOwn) { return "name"; }
            if ((Name ?? "").Length > 60) { return "name"; }
            if (!WhKeys.KnownKind(Kind)) { return "kind"; }
            // Only a branch's own location may be a selling floor.
            if (!IsBranchOwn && Kind == "floor" && Selling) { return "selling"; }
            // A location may not name itself as its default source.
            if (Source.Length > 0 && Source == Id) { return "source"; }
            return "";
        }

        /// <summary>
        /// A floor that SELLS — the "can be sold from" flag.
        /// </summary>
        public bool Selling;
    }
}
