using System;

namespace ZalteRio
{
    // Where the simulator keeps its state in memory.
    public sealed class MemorySimStore : ISimStore
    {
        private string _json = "";

        public string Load()           { return _json; }
        /// <summary>
        /// A null save is stored as an empty string, which Load then reads back as an empty state.
        /// </summary>
        public void   Save(string json) { _json = json ?? ""; }
    }

    // A file store, written through DurableFiles so it cannot be left half-written.
    public sealed class FileSimStore : ISimStore
    {
        private readonly string _path;
        public FileSimStore(string path) { _path = path; }

        public string Load()
        {
            // A missing or unreadable file reads as empty, so the simulator starts fresh and does
            // not fail.
            try { return System.IO.File.Exists(_path) ? System.IO.File.ReadAllText(_path, System.Text.Encoding.UTF8) : ""; }
            catch (System.Exception) { return ""; }
        }

        public void Save(string json)
        {
            DurableFiles.Write(_path, new System.Text.UTF8Encoding(false).GetBytes(json ?? ""));
        }
    }

    // --- SimScript: scripted failures -----------------------------------------

    public sealed class SimScript
    {
        public SimStep Step;
        /// <summary>
        /// With no StatusPolls given, a scripted timeout answers "in progress" twice before
        /// revealing the outcome.
        /// </summary>
        public int     StatusPolls = 2;
        public long    PartialMinor;

        public static SimScript Of(SimStep s) { return new SimScript { Step = s }; }
    }
}
