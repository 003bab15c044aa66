/*
 * Exposes the till engine's configuration through ISettings as read-only. Reads go to TillEngine,
 * and every setter and Save discard their input, so nothing persists.
 */
using System.Globalization;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>
/// <see cref="ISettings"/> adapter over the till's config. Writes are no-ops.
/// </summary>
public sealed class TillSettings : ISettings
{
    readonly TillEngine _t;
    public TillSettings(TillEngine t) => _t = t;

    public string Get(string key, string def) => _t.Setting(key, def);
    public bool GetBool(string key, bool def) => _t.SettingOn(key, def);
    /// <summary>
    /// Parses with invariant culture, so "12" gives 12, while "1.5" or an absent setting gives def.
    /// </summary>
    public int GetInt(string key, int def) => int.TryParse(_t.Setting(key, ""), NumberStyles.Integer,
        CultureInfo.InvariantCulture, out var n) ? n : def;
    public void Set(string key, string value) { }
    public void Set(string key, bool value) { }
    public void Set(string key, int value) { }
    public void Save() { }
}
