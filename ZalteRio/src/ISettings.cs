/*
 * Declares a settings store with typed getters that each take a default, typed setters, and a
 * separate Save call.
 */
namespace ZalteRio {
public interface ISettings {
    string Get(string key, string def);
    bool GetBool(string key, bool def);
    int GetInt(string key, int def);
    void Set(string key, string value);
    void Set(string key, bool value);
    void Set(string key, int value);
    void Save();
}
}
