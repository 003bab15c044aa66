using System;
using System.Globalization;

namespace ZalteRio.Devices
{
    /// <summary>
    /// One attendance terminal on the site LAN, as the bridge sees it between polls.
    /// </summary>
    public sealed class BridgeDevice
    {
        public const string Zk = "zk", Hik = "hik", Anviz = "anviz";

        public string Id = "";
        public string Name = "";
        public string Brand = Zk;
        public string Host = "";
        /// <summary>
        /// Resolved by PortOrDefault as 80 for Hik, 5010 for Anviz and 4370 for everything else.
        /// </summary>
        public int Port;                    // 0 means the brand's own port
        public string Serial = "";
        public string Key = "";             // ZK communication key; "" when the terminal has none
        public string User = "";            // brand login (Hik: digest user name; Anviz: API username)
        public string Password = "";        // brand password/secret (Hik, Anviz)
        public uint DeviceNo = 1;           // Anviz device number; 1 for everything else
        public bool Enabled = true;
        public string LastTime = "";        // cursor: last punch accepted, yyyy-MM-dd HH:mm:ss
        public long LastSerial;             // cursor: last Hik record serial read
        public string LastPoll = "";
        public string LastError = "";
        public int LastCount;
        public string DeviceClock = "";     // device's own clock at the last poll
        public int DriftSec;                // device clock minus local clock
        public int Users;                   // registered users at the last poll

        /// <summary>The port used for this brand when none is recorded.</summary>
        public int PortOrDefault
        {
            get
            {
                if (Port > 0) return Port;
                if (Brand == Hik) return 80;
                if (Brand == Anviz) return 5010;
                return 4370;
            }
        }

        public DateTime LastTimeDay
        {
            get
            {
                DateTime d;
                // An empty or malformed cursor reads as MinValue, that is, no cursor.
                return DateTime.TryParseExact(LastTime, "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
            }
        }

        public JsonObj ToJson()
        {
            // Carries the key and password in clear; only ToPublicJson masks them.
            return JsonText.Obj()
                .Set("id", Id).Set("name", Name).Set("brand", Brand).Set("host", Host).Set("port", Port)
                .Set("serial", Serial).Set("key", Key)
                .Set("user", User).Set("password", Password).Set("device_no", DeviceNo)
                .Set("enabled", Enabled)
                .Set("last_time", LastTime).Set("last_serial", LastSerial)
                .Set("last_poll", LastPoll).Set("last_error", LastError)
                .Set("last_count", LastCount).Set("device_clock", DeviceClock)
                .Set("drift", DriftSec).Set("users", Users);
        }

        /// <summary>Same, without the secrets: what the POS page is allowed to read back.</summary>
        public JsonObj ToPublicJson()
        {
            JsonObj j = ToJson();
            // The secrets themselves are never handed back, only whether one is set.
            j.Set("key", Key.Length > 0 ? "set" : "");
            j.Set("password", Password.Length > 0 ? "set" : "");
            return j;
        }

        public static BridgeDevice FromJson(object o)
        {
            if (o == null) return null;
            string brand = JsonText.Str(o, "brand");
            var d = new BridgeDevice
            {
                Id = JsonText.Str(o, "id"),
                Name = JsonText.Str(o, "name"),
                Brand = brand == Hik || brand == Anviz ? brand : Zk,
                Host = JsonText.Str(o, "host").Trim(),
                Port = JsonText.Int(o, "port", 0),
                Serial = JsonText.Str(o, "serial"),
                Key = JsonText.Str(o, "key"),
                User = JsonText.Str(o, "user"),
                Password = JsonText.Str(o, "password"),
                DeviceNo = (uint)Math.Max(0L, JsonText.Long(o, "device_no")),
                Enabled = JsonText.Bool(o, "enabled", true),
                LastTime = JsonText.Str(o, "last_time"),
                LastSerial = JsonText.Long(o, "last_serial"),
                LastPoll = JsonText.Str(o, "last_poll"),
                LastError = JsonText.Str(o, "last_error"),
                LastCount = JsonText.Int(o, "last_count", 0),
                DeviceClock = JsonText.Str(o, "device_clock"),
                DriftSec = JsonText.Int(o, "drift", 0),
                Users = JsonText.Int(o, "users", 0),
            };
            if (d.DeviceNo == 0) d.DeviceNo = 1;
            // A record with neither id nor host is dropped as null; a record with only one of them
            // is kept and left for Check to refuse.
            return d.Id.Length == 0 && d.Host.Length == 0 ? null : d;
        }

        /// <summary>
        /// Empty, or the lang key the page answers with for a device the bridge will
        /// not accept.
        /// </summary>
        public string Check()
        {
            if (Id.Length == 0) return "att_br_err_device";
            // 253 characters is the most a DNS host name may hold.
            if (Host.Length == 0 || Host.Length > 253) return "att_br_err_host";
            // Port 0 passes, since it means the brand default.
            if (Port < 0 || Port > 65535) return "att_br_err_port";
            // Only Hik requires a login, because its terminals demand a digest answer.
            if (Brand == Hik && (User.Length == 0 || Password.Length == 0))
                return "att_br_err_login";
            return "";
        }
    }
}
