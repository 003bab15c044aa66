using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalteRio.Devices
{
    /// <summary>
    /// Pull step for a Hikvision face terminal (DS-K1T3xx ...).
    ///
    ///  Reading records
    ///      POST /ISAPI/AccessControl/AcsEvent?format=json
    ///      { "AcsEventCond": { searchID, searchResultPosition, maxResults, major:5,
    ///                         startTime, endTime } }
    ///    Answered with InfoList[] of { serialNo, employeeNoString, name, time,
    ///    major, minor, attendanceStatus }.  `major:5` is everything the terminal
    ///    logs as an access event (the other majors are alarms, network and system
    ///    noise); `minor:0` narrows nothing.
    ///
    ///    The answer says at most 30 records per page (`searchResultPosition`,
    ///    `numOfMatches`, `totalMatches`).  This reader walks pages until the count
    ///    runs out, and never trusts `totalMatches` to decide that.
    ///
    ///  Identifying the terminal and its clock
    ///      GET /ISAPI/System/deviceInfo?format=json   (serial, model, firmware, ...)
    ///      GET /ISAPI/System/time?format=json       (localTime = the terminal's own clock)
    ///    They check the identity of a device and measure its clock drift.
    ///
    ///  Authentication
    ///      A terminal answers 401 with `WWW-Authenticate: Digest ...`; the same
    ///      request reissued with the answer works.  The nonce rolls inside that
    ///      exchange, so `Digest` keeps what it is told (HttpDigest.Challenge) and
    ///      the nonce count per nonce (HikPull._nc).
    ///
    /// Everything of this talks to the `IHttpLink` interface, so `HikSimulator`
    /// stands in for a terminal in the tests.
    /// </summary>
    public sealed class HikPull
    {
        /// <summary>
        /// All three paths carry the query string, and Call signs the whole path as the digest uri,
        /// so the query is part of what the terminal checks.
        /// </summary>
        public const string AcsEventPath = "/ISAPI/AccessControl/AcsEvent?format=json";
        public const string DeviceInfoPath = "/ISAPI/System/deviceInfo?format=json";
        public const string TimePath = "/ISAPI/System/time?format=json";

        // A terminal never answers more than 30 records to one request and the
        // search conditions are capped at 40; asking for the exact page size keeps
        // every response a page the reader already handles.
        public const int PageSize = 30;

        // The major event type the terminals themselves file under access control.
        // minorEventType refines it (card read, password, fingerprint, face,
        // door open...) and is what the verify mode is taken from.
        public const int MajorEvent = 5;

        private readonly IHttpLink _link;
        private readonly string _user;
        private readonly string _password;
        private readonly int _timeout;

        /// <summary>
        /// Null until the first 401; after that every request is signed up front, so a held nonce
        /// saves the unsigned first exchange.
        /// </summary>
        private HttpDigest.Challenge _challenge;   // the terminal's last one, nonce included
        /// <summary>
        /// Pre-incremented before signing, so the first request under a new nonce goes out as
        /// nc=00000001.
        /// </summary>
        private int _nc;                            // uses of the current nonce

        public int Requests;                        // HTTP exchanges with the terminal

        public HikPull(IHttpLink link, string user, string password, int timeoutMs)
        {
            _link = link;
            _user = user ?? "";
            _password = password ?? "";
            // Zero or a negative timeout falls back to five seconds rather than reaching the link
            // as an instant or endless wait.
            _timeout = timeoutMs <= 0 ? 5000 : timeoutMs;
        }

        // --------------------------------------------------------- one exchange

        private HttpExchange Call(string method, string path, string body)
        {
            // At most three exchanges: the first tells the terminal's nonce unless we
            // still hold it from an earlier call, the next is answered, and one more
            // when the terminal reports the nonce as stale.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A fresh exchange each attempt, so a retry never carries the previous response
                // status, headers or body.
                var x = new HttpExchange { Method = method, Path = path, Body = body ?? "" };
                x.Headers["Content-Type"] = "application/json";
                if (_challenge != null)
                    x.Headers["Authorization"] = HttpDigest.Authorization(
                        _challenge, _user, _password, method, path, ++_nc,
                        HttpDigest.NewNonce().Substring(0, 16));

                // Counts every exchange, 401 answers included, so a first call costs 2 here and
                // later calls under the same nonce cost 1.
                Requests++;
                _link.Send(x, _timeout);

                if (x.Status == 401)
                {
                    string header;
                    x.ResponseHeaders.TryGetValue("WWW-Authenticate", out header);
                    var ch = HttpDigest.Parse(header);
                    // A 401 without a parsable digest challenge cannot be answered, so retrying
                    // would only repeat it.
                    if (ch == null)
                        throw new DeviceException("auth", "the terminal refused the request without a digest challenge");
                    // A second refusal of a signed request with a nonce still fresh means the
                    // credentials themselves are wrong; only a stale nonce earns a further try.
                    if (_challenge != null && !ch.Stale && attempt > 0)
                        throw new DeviceException("auth", "the terminal refused the user name or password");
                    _challenge = ch;
                    // The nonce count restarts for every new nonce.
                    _nc = 0;
                    continue;
                }

                // Any non-2xx answer other than 401 fails at once and is never retried.
                if (x.Status < 200 || x.Status >= 300)
                    throw new DeviceException("refused", "the terminal answered HTTP " + x.Status);
                return x;
            }
            // Reached only when all three attempts ended in 401.
            throw new DeviceException("auth", "the terminal keeps asking for authentication");
        }

        public sealed class DeviceException : Exception
        {
            public readonly string Code;
            public DeviceException(string code, string message) : base(message) { Code = code; }
        }

        // ------------------------------------------------------------- reading

        public Dictionary<string, string> DeviceInfo()
        {
            var x = Call("GET", DeviceInfoPath, "");
            var info = new Dictionary<string, string>(StringComparer.Ordinal);
            var root = TryParse(x.ResponseBody);
            // Takes the fields from inside DeviceInfo when present, otherwise from the top level;
            // a missing key comes back as whatever JsonText.Str gives for it, and the key is
            // always present in the result.
            var box = JsonText.Get(root, "DeviceInfo") ?? root;
            string[] keys = { "serialNumber", "model", "deviceName", "firmwareVersion", "macAddress" };
            foreach (var k in keys) info[k] = JsonText.Str(box, k);
            return info;
        }

        /// <summary>The terminal's own clock; DateTimeOffset.MinValue when it cannot be read.</summary>
        public DateTimeOffset Time()
        {
            var x = Call("GET", TimePath, "");
            var root = TryParse(x.ResponseBody);
            // A missing or unparsable localTime gives MinValue instead of throwing, so a caller
            // must check for it before working out drift.
            var box = JsonText.Get(root, "Time") ?? root;
            DateTimeOffset t;
            return Stamps.TryParseIso(JsonText.Str(box, "localTime"), out t) ? t : DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Everything from [from, to] (both inclusive), oldest first, at most
        /// `maxEvents` of them.  The search cursor is the number of records already
        /// taken, not a time: two records can share a stamp and a clock can be set
        /// back, but a position never repeats.
        /// </summary>
        public List<HikEvent> Events(DateTimeOffset from, DateTimeOffset to, int maxEvents)
        {
            var acc = new List<HikEvent>();
            // One searchID for all pages of this walk; each call to Events starts a new search.
            string searchId = Guid.NewGuid().ToString("N").Substring(0, 12);
            int position = 0;

            // Capped at 1000 pages, at most 30000 records, so a terminal that keeps answering MORE
            // cannot loop for ever.
            for (int page = 0; page < 1000; page++)
            {
                string cond = "{\"AcsEventCond\":{\"searchID\":\"" + searchId
                    + "\",\"searchResultPosition\":" + position.ToString(CultureInfo.InvariantCulture)
                    + ",\"maxResults\":" + PageSize.ToString(CultureInfo.InvariantCulture)
                    + ",\"major\":" + MajorEvent.ToString(CultureInfo.InvariantCulture)
                    + ",\"minor\":0"
                    + ",\"startTime\":\"" + Iso(from) + "\",\"endTime\":\"" + Iso(to) + "\"}}";
                var x = Call("POST", AcsEventPath, cond);
                var root = TryParse(x.ResponseBody);
                var block = JsonText.Get(root, "AcsEvent") ?? root;

                string status = JsonText.Str(block, "responseStatusStrg");
                int seen = 0;
                foreach (var row in JsonText.Arr(block, "InfoList"))
                {
                    seen++;
                    var e = new HikEvent
                    {
                        SerialNo = JsonText.Long(row, "serialNo"),
                        EmployeeNo = JsonText.Str(row, "employeeNoString"),
                        Name = JsonText.Str(row, "name"),
                        Time = JsonText.Str(row, "time"),
                        MajorType = JsonText.Int(row, "major", 0),
                        MinorType = JsonText.Int(row, "minor", 0),
                        AttendanceStatus = JsonText.Str(row, "attendanceStatus"),
                    };
                    // employeeNoString is read first, with employeeNo as the fallback when it is
                    // empty.
                    if (e.EmployeeNo.Length == 0) e.EmployeeNo = JsonText.Str(row, "employeeNo");
                    e.Verify = VerifyOf(e.MinorType, JsonText.Str(row, "currentVerifyMode"));
                    acc.Add(e);
                    // Returns in the middle of a page once the cap is reached; with maxEvents at 0
                    // or below the first record is still returned.
                    if (acc.Count >= maxEvents) return acc;
                }

                // numOfMatches is the count of what was answered; when it is absent
                // what was actually in InfoList is the page length.
                int matched = JsonText.Int(block, "numOfMatches", seen);
                // The position moves by numOfMatches when it is positive, else by the rows
                // actually seen: with 30 answered, the next page asks from position 30.
                position += matched > 0 ? matched : seen;
                // Only MORE with a non-empty page goes on; a MORE with no rows would otherwise ask
                // the same position forever.
                if (status != "MORE" || seen == 0) break;   // OK / NO MATCH / MORE-but-empty
            }
            return acc;
        }

        // ------------------------------------------------------------- helpers

        /// <summary>isoTime() format: 2024-12-23T14:22:58+08:00.</summary>
        public static string Iso(DateTimeOffset t)
        {
            // zzz gives the offset with a colon, e.g. +04:00, and the invariant culture keeps the
            // digits and separators fixed.
            return t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The verify mode behind a minorEventType: "face", "fingerprint", "card",
        /// "password" or "" (door button, remote opening and anything else the
        /// terminal records under access control).
        /// </summary>
        public static string VerifyOf(int minor, string mode)
        {
            // The minor code tells what was used; the verify-mode text (the reader's setting,
            // e.g. "cardOrFaceOrFp") is only the fallback for a code not listed here.
            switch (minor)
            {
                case 1: case 9: case 25: return "card";            // card read (+ offline)
                case 38: case 39: case 40: case 41:                // fingerprint pass/fail
                case 42: case 43: case 44: case 45: return "fingerprint";
                case 75: case 76: case 77: case 78:                // face pass/fail
                case 79: case 80: case 81: return "face";
            }
            string m = (mode ?? "").ToLowerInvariant();
            if (m.Contains("face")) return "face";
            if (m.Contains("finger") || m.Contains("fp")) return "fingerprint";
            if (m.Contains("card")) return "card";
            if (m.Contains("pass")) return "password";
            return "";
        }

        /// <summary>Whether a successful access event proves a person (true) rather than a door event.</summary>
        public static bool IsVerified(int minor)
        {
            // 1 card, 9 card + password, 25 card offline, 38 fingerprint, 75-81 face,
            // 1024 user-issued remote verification.
            return minor == 1 || minor == 9 || minor == 25 || minor == 38
                || minor == 75 || minor == 76 || minor == 77 || minor == 78
                || minor == 79 || minor == 80 || minor == 81 || minor == 1024;
        }

        private static object TryParse(string s)
        {
            // An empty or blank body is read as an empty object, so an empty 200 answer gives
            // empty fields and not a protocol error.
            try { return JsonText.Parse(string.IsNullOrWhiteSpace(s) ? "{}" : s); }
            catch (FormatException) { throw new DeviceException("protocol", "the terminal's answer is not JSON"); }
        }
    }
}
