using System.Collections.Generic;

namespace ZalteRio.Devices
{
    /// <summary>
    /// One punch read from a terminal, parsed but not yet judged: who (code, name),
    /// when, and how it was proven (verify).
    /// </summary>
    public sealed class BridgePunch
    {
        public string Code = "";
        public string Time = "";           // yyyy-MM-dd HH:mm:ss, device-local
        /// <summary>
        /// -1 until a status is read from the terminal.
        /// </summary>
        public int Status = -1;
        public string Verify = "";         // fingerprint | password | card | face | ""
        public string Name = "";           // device-supplied display name, if any
        // Hikvision carries the record's serial so the cursor is a position and not a
        // timestamp: two records can share a stamp and a terminal's clock can be set
        // back, and "the same time or later" would then file a record twice.
        // 0 on the other brands, which move their cursor by time.
        public long Serial;

        public JsonObj ToJson()
        {
            var o = JsonText.Obj().Set("code", Code).Set("time", Time)
                .Set("status", Status).Set("verify", Verify);
            if (Name.Length > 0) o.Set("name", Name);
            // Serial is written only when positive, so the other brands, which leave it at 0, send
            // no serial field.
            if (Serial > 0) o.Set("serial", Serial);
            return o;
        }
    }

    /// <summary>One terminal read, as the body the bridge posts back.</summary>
    public sealed class BridgePoll
    {
        public string Serial = "";         // the terminal's own serial number
        public string Clock = "";          // the terminal's clock at the read
        public string Error = "";
        public string ErrorCode = "";      // set when the read failed
        public string Firmware = "";
        public readonly List<BridgePunch> Punches = new List<BridgePunch>();
        public readonly List<KeyValuePair<string, string>> Users = new List<KeyValuePair<string, string>>();
        public string NextLastTime = "";   // new cursor, yyyy-MM-dd HH:mm:ss
        public long NextLastSerial;        // Hikvision event serial, 0 elsewhere
        public int DriftSec;               // terminal clock minus host clock

        /// <summary>
        /// Success is judged only by Error being empty; ErrorCode does not count.
        /// </summary>
        public bool Ok { get { return Error.Length == 0; } }

        /// <summary>
        /// The body the bridge posts back for this terminal: its serial and clock,
        /// the punches read and the users enrolled.
        /// </summary>
        public JsonObj Body(string deviceId)
        {
            var punches = new List<object>();
            foreach (var p in Punches) punches.Add(p.ToJson());
            var users = new List<object>();
            foreach (var u in Users)
                users.Add(JsonText.Obj().Set("code", u.Key).Set("name", u.Value));
            // Carries only the device, serial, clock, punches and users; the cursors, drift,
            // firmware and error are not part of the body.
            return JsonText.Obj().Set("device", deviceId).Set("serial", Serial)
                .Set("clock", Clock).Set("punches", punches).Set("users", users);
        }
    }
}
