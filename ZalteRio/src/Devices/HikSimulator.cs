/*
 * Stands in for a Hikvision terminal behind IHttpLink: Send answers each exchange in place, first
 * demanding a digest Authorization that HttpDigest.Verify accepts against one nonce, then routing
 * by path to canned device info, the terminal clock or a paged search of Events. Tests fill Events
 * with Pass, set Clock, Silent or the credentials, and read Requests and Challenges afterwards to
 * count exchanges and refusals.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio.Devices
{
    /// <summary>
    /// A Hikvision face terminal: an in-memory event log behind the server side of
    /// the ISAPI calls the bridge makes, for the unit tests.  The digest challenge
    /// counts how many times it was issued, so a test can prove the bridge answers
    /// it rather than retrying blind.
    /// </summary>
    public sealed class HikSimulator : IHttpLink, IDisposable
    {
        public string Serial = "DS-K1T341AMF20260101";
        public string Model = "DS-K1T341AMF";
        public string Name = "Front door";
        public string User = "admin";
        public string Password = "Hik12345";
        public DateTimeOffset Clock = new DateTimeOffset(2026, 10, 5, 9, 0, 0, TimeSpan.FromHours(4));
        public bool Silent;                          // accepts the connection, never answers
        public int Requests;
        public int Challenges;
        public readonly List<HikEvent> Events = new List<HikEvent>();

        /// <summary>
        /// Assigned only here, so the nonce never rolls for the simulator's lifetime and a client
        /// holding an earlier challenge keeps passing.
        /// </summary>
        private string _nonce = HttpDigest.NewNonce();
        /// <summary>
        /// Pass pre-increments this, so the first published event gets serial 1001, the next 1002,
        /// giving each event a distinct serial.
        /// </summary>
        private long _serial = 1000;

        /// <summary>Publish a successful verification exactly as the terminal logs one.</summary>
        public HikEvent Pass(string employeeNo, string name, DateTimeOffset at, int minor, string attendanceStatus)
        {
            // Time goes through HikPull.Iso, the same format the search later parses to filter
            // events by window.
            var e = new HikEvent
            {
                SerialNo = ++_serial,
                EmployeeNo = employeeNo, Name = name, Time = HikPull.Iso(at),
                MajorType = HikPull.MajorEvent, MinorType = minor,
                AttendanceStatus = attendanceStatus ?? "",
            };
            Events.Add(e);
            return e;
        }

        public void Send(HttpExchange x, int timeoutMs)
        {
            // Throws before Requests is incremented, so a silent terminal leaves the counter
            // unchanged.
            if (Silent) throw new InvalidOperationException("no route to host");
            Requests++;

            string auth;
            x.Headers.TryGetValue("Authorization", out auth);
            // A request without an Authorization header fails here, so a fresh HikPull always
            // meets one 401 before its first answer.
            if (!HttpDigest.Verify(auth, User, Password, x.Method, _nonce))
            {
                Challenges++;
                x.Status = 401;
                // stale is always FALSE, so HikPull treats a second refusal after it has answered
                // a challenge as wrong credentials.
                x.ResponseHeaders["WWW-Authenticate"] =
                    "Digest qop=\"auth\", realm=\"" + "IP Camera(12345)" + "\", nonce=\"" + _nonce + "\", stale=\"FALSE\"";
                x.ResponseBody = "";
                return;
            }
            x.Status = 200;

            if (x.Path.StartsWith("/ISAPI/System/deviceInfo", StringComparison.Ordinal))
            {
                x.ResponseBody = "{\"DeviceInfo\":{\"deviceName\":\"" + Name + "\",\"model\":\"" + Model
                    + "\",\"serialNumber\":\"" + Serial + "\",\"macAddress\":\"a4:14:37:00:00:01\","
                    + "\"firmwareVersion\":\"V3.2.30\",\"subDeviceType\":\"accessControlTerminal\"}}";
                return;
            }
            if (x.Path.StartsWith("/ISAPI/System/time", StringComparison.Ordinal))
            {
                x.ResponseBody = "{\"Time\":{\"timeMode\":\"manual\",\"localTime\":\"" + HikPull.Iso(Clock)
                    + "\",\"timeZone\":\"CST-4:00:00\"}}";
                return;
            }
            if (x.Path.StartsWith("/ISAPI/AccessControl/AcsEvent", StringComparison.Ordinal) && x.Method == "POST")
            {
                object body;
                // An unparseable search body gets 400, which HikPull reports as a refused request.
                try { body = JsonText.Parse(x.Body); } catch (FormatException) { x.Status = 400; return; }
                var cond = JsonText.Get(body, "AcsEventCond");
                int position = JsonText.Int(cond, "searchResultPosition", 0);
                int max = JsonText.Int(cond, "maxResults", 30);
                DateTimeOffset from, to;
                // Missing or unreadable bounds widen the window to everything on that side.
                if (!Stamps.TryParseIso(JsonText.Str(cond, "startTime"), out from)) from = DateTimeOffset.MinValue;
                if (!Stamps.TryParseIso(JsonText.Str(cond, "endTime"), out to)) to = DateTimeOffset.MaxValue;

                // Matches keep the order Events was filled in; an event whose Time does not parse
                // is never returned.
                var match = new List<HikEvent>();
                foreach (var e in Events)
                {
                    DateTimeOffset t;
                    if (Stamps.TryParseIso(e.Time, out t) && t >= from && t <= to) match.Add(e);
                }

                var sb = new StringBuilder("{\"AcsEvent\":{\"searchID\":\"" + JsonText.Str(cond, "searchID")
                    + "\",\"totalMatches\":" + match.Count + ",");
                // Example: 70 matches, position 30, max 30 gives 30 rows and MORE (60 < 70);
                // position 60 gives 10 rows and OK; a position past the end gives 0 rows.
                int available = Math.Max(0, Math.Min(max, match.Count - position));
                string status = match.Count == 0 ? "NO MATCH"
                    : (position + available) < match.Count ? "MORE" : "OK";
                sb.Append("\"responseStatusStrg\":\"").Append(status).Append("\",\"numOfMatches\":")
                  .Append(available).Append(",\"InfoList\":[");
                for (int i = 0; i < available; i++)
                {
                    var e = match[position + i];
                    if (i > 0) sb.Append(',');
                    // currentVerifyMode is always the same text, so VerifyOf resolves a minor it
                    // does not list to "face".
                    sb.Append("{\"major\":").Append(e.MajorType).Append(",\"minor\":").Append(e.MinorType)
                      .Append(",\"time\":\"").Append(e.Time).Append("\",\"netUser\":\"admin\"")
                      .Append(",\"name\":\"").Append(e.Name).Append("\",\"employeeNoString\":\"")
                      .Append(e.EmployeeNo).Append("\",\"serialNo\":").Append(e.SerialNo)
                      .Append(",\"doorNo\":1,\"cardReaderNo\":1,\"currentVerifyMode\":\"cardOrFaceOrFp\"");
                    // The field is left out when empty, as the reader then reads it as "".
                    if (e.AttendanceStatus.Length > 0)
                        sb.Append(",\"attendanceStatus\":\"").Append(e.AttendanceStatus).Append('"');
                    sb.Append('}');
                }
                sb.Append("]}}");
                x.ResponseBody = sb.ToString();
                return;
            }
            // Any other path, or AcsEvent without POST, gets 404.
            x.Status = 404;
        }

        public void Dispose() { }
    }
}
