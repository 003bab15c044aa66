/*
 * Declares storage for simulator state as one JSON string, loaded and saved whole.
 */
namespace ZalteRio {
public interface ISimStore {
    string Load();
    void Save(string json);
}
}
