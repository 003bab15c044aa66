using System;

namespace ZalteRio
{
    /// <summary>Where a logic unit's ports currently point. Shrunk service by service.</summary>
    public static class Host
    {
        /// <summary>
        /// Calls the provider each time, so a reassigned provider is seen on the next read; null
        /// when no provider is set.
        /// </summary>
        public static ISettings Settings { get { return SettingsProvider == null ? null : SettingsProvider(); } }
        public static CountryPack Country
        {
            // Falls back to CountryPacks.Default both when no provider is set and when the
            // provider returns null.
            get { var c = CountryProvider == null ? null : CountryProvider(); return c == null ? CountryPacks.Default : c; }
        }
        static CountryPack SettingsCountry()
        {
            var s = Settings;
            var k = s == null ? "" : s.Get("country", "");   // a shell that never persisted a country decides NOTHING
            // An empty or missing "country" value resolves to BrandPack.HomeCountry, not to the
            // pack a shell happened to pick.
            return CountryPacks.Of(string.IsNullOrEmpty(k) ? BrandPack.HomeCountry : k);
        }
        /// <summary>
        /// Hands out the one shared _memory instance, so every caller reading settings through this
        /// provider sees the same values.
        /// </summary>
        static ISettings MemorySettingsProvider() { return _memory; }

        /// <summary>Back to the host's defaults. SettingsProvider in particular captures whichever
        /// window last assigned it, so a test that pointed it at a host's real config file must
        /// point it back here afterwards — or it keeps reading that file on every later test, in
        /// every logic unit, which is how the host's settings used to leak into peoples tests.</summary>
        public static void Reset()
        {
            Clock = new SystemClock(); Random = new CryptoRandom(); Features = new SettingsFeatures();
            Data = new MemoryData(); Stock = new MemoryStock(); Lots = new MemoryLots();
            // _memory is emptied rather than replaced, so any caller already holding it also sees
            // the cleared values.
            _memory.Clear(); SettingsProvider = MemorySettingsProvider; CountryProvider = SettingsCountry;
        }

        public static IClock Clock = new SystemClock();
        public static IRandomSource Random = new CryptoRandom();
        public static IFeatureGate Features = new SettingsFeatures();
        public static IDataStore Data = new MemoryData();
        public static IStockWriter Stock = new MemoryStock();
        public static ILotStore Lots = new MemoryLots();
        /// <summary>
        /// A delegate rather than an instance, so Settings resolves whatever store the provider
        /// currently returns.
        /// </summary>
        public static Func<ISettings> SettingsProvider = MemorySettingsProvider;
        public static Func<CountryPack> CountryProvider = SettingsCountry;
        static readonly MemorySettings _memory = new MemorySettings();
    }

    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// Derived from ShopClock's UTC time converted to local; Today is the date part of this
        /// value.
        /// </summary>
        public DateTime Now { get { return ShopClock.UtcDateTime.ToLocalTime(); } }
        public DateTime UtcNow { get { return ShopClock.UtcDateTime; } }
        public DateTime Today { get { return Now.Date; } }
        public DateTimeOffset NowOffset { get { return ShopClock.LocalNow; } }
    }

    public sealed class CryptoRandom : IRandomSource
    {
        /// <summary>
        /// Fills buffers from the framework's cryptographic generator.
        /// </summary>
        readonly System.Security.Cryptography.RandomNumberGenerator _rng =
            new System.Security.Cryptography.RNGCryptoServiceProvider();
        public void GetBytes(byte[] buffer) { _rng.GetBytes(buffer); }
    }

    /// <summary>Keeps settings in memory only: the port every logic unit has before a
    /// window assigns the desktop's real settings store. Tests fill it in directly.</summary>
    public sealed class MemorySettings : ISettings
    {
        readonly System.Collections.Generic.Dictionary<string, string> _values =
            new System.Collections.Generic.Dictionary<string, string>();
        public string Get(string key, string def) { string v; return _values.TryGetValue(key, out v) ? v : def; }
        /// <summary>
        /// A missing key reads the default as "1" or "0", so it returns def; a stored value is true
        /// only for "1", "true" or "yes" in any case.
        /// </summary>
        public bool GetBool(string key, bool def) { var v = Get(key, def ? "1" : "0").ToLowerInvariant(); return v == "1" || v == "true" || v == "yes"; }
        /// <summary>
        /// A missing key reads as "", which fails to parse, so both missing and non-numeric values
        /// return def.
        /// </summary>
        public int GetInt(string key, int def) { int v; return int.TryParse(Get(key, ""), out v) ? v : def; }
        public void Set(string key, string value) { _values[key] = value ?? ""; }
        public void Set(string key, bool value) { _values[key] = value ? "1" : "0"; }
        public void Set(string key, int value) { _values[key] = value.ToString(Fmt.Inv); }
        /// <summary>
        /// Nothing to persist; values live only as long as this instance.
        /// </summary>
        public void Save() { }
        public void Clear() { _values.Clear(); }
    }

    /// <summary>Reads the feature toggles the shells keep in settings. Without settings,
    /// features are off and fields are on; every capability is allowed.</summary>
    public sealed class SettingsFeatures : IFeatureGate
    {
        public bool Feature(string key) { var s = Host.Settings; return s != null && s.GetBool(key, false); }
        /// <summary>
        /// With no settings, FieldOn returns true while Feature above returns false.
        /// </summary>
        public bool FieldOn(string key) { var s = Host.Settings; return s == null || s.GetBool(key, true); }
        public bool Allows(string capability) { return true; }
    }

    public sealed class MemoryData : IDataStore
    {
        public System.Collections.Generic.List<Product> Products { get; set; }
        public System.Collections.Generic.List<Customer> Customers { get; set; }
        public System.Collections.Generic.List<Supplier> Suppliers { get; set; }
        public System.Collections.Generic.List<User> Users { get; set; }
        /// <summary>
        /// Counts SaveProducts calls; nothing is written anywhere.
        /// </summary>
        public int Saves;
        public MemoryData() { Products = new System.Collections.Generic.List<Product>(); Customers = new System.Collections.Generic.List<Customer>(); Suppliers = new System.Collections.Generic.List<Supplier>(); Users = new System.Collections.Generic.List<User>(); }
        public void SaveProducts() { Saves++; }
    }

    public sealed class MemoryStock : IStockWriter
    {
        public readonly System.Collections.Generic.List<Movement> Movements = new System.Collections.Generic.List<Movement>();
        readonly object _lock = new object();
        public object Lock { get { return _lock; } }

        public void MoveStock(Product p, decimal delta, string kind, string reference, string user)
        {
            // A null product or a zero delta records no movement at all.
            if (p == null || delta == 0) return;
            lock (_lock) { var b = Begin(); b.Move(p, delta, kind, reference, user); b.Commit(); }
        }
        public void SetStock(Product p, decimal value, string kind, string reference, string user)
        {
            if (p == null) return;
            // The delta is read from the current stock under the same lock; Monitor locks are
            // re-entrant, so MoveStock can take it again. Example: stock 5, value 8 gives delta 3;
            // value 5 gives 0 and nothing is recorded.
            lock (_lock) MoveStock(p, value - p.Stock, kind, reference, user);
        }

        /// <summary>
        /// Each batch changes product stock at once but adds its movements to Movements only on
        /// Commit.
        /// </summary>
        public IStockBatch Begin() { return new Batch(this); }

        sealed class Batch : IStockBatch
        {
            readonly MemoryStock _owner;
            readonly System.Collections.Generic.List<Movement> _pending = new System.Collections.Generic.List<Movement>();
            public Batch(MemoryStock owner) { _owner = owner; }
            public void Move(Product p, decimal delta, string kind, string reference, string user) { Move(p, delta, kind, reference, user, ""); }
            public void Move(Product p, decimal delta, string kind, string reference, string user, string lot) {
                if (p == null || delta == 0) return;
                p.Stock += delta;
                // After captures the stock just after this move, so several moves of one product
                // in a batch each record their own running value.
                _pending.Add(new Movement { ProductId = p.Id, Delta = delta, After = p.Stock, Kind = kind, Ref = reference, User = user });
                // Every applied move is also passed to LotBook, with no lot store argument.
                LotBook.OnMove(p, delta, kind, reference, user, lot, null);
            }
            public void Commit() {
                // Appends under the owner's lock, then clears, so a committed movement is never
                // appended twice.
                lock (_owner._lock) _owner.Movements.AddRange(_pending);
                _pending.Clear();
            }
        }
    }

    public sealed class MemoryLots : ILotStore
    {
        public int Saves;
        readonly System.Collections.Generic.List<Lot> _lots = new System.Collections.Generic.List<Lot>();
        public readonly System.Collections.Generic.List<LotMove> Moves = new System.Collections.Generic.List<LotMove>();
        public System.Collections.Generic.List<Lot> Lots { get { return _lots; } }
        /// <summary>
        /// Counts SaveLots calls; lots and lot moves stay in memory.
        /// </summary>
        public void SaveLots() { Saves++; }
        public void AppendLotMove(LotMove m) { Moves.Add(m); }
    }
}
