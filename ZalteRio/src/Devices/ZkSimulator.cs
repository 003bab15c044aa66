/*
 * Emulates the attendance device's command handling in memory. Handle takes one request payload
 * and returns the replies the device would send, and ZkSimLink feeds those replies to a host
 * through a queue. A session opens with connect, which issues a session id; when a comm key is
 * set, an auth request must pass before other commands are served. A dataset request either
 * answers in one data reply or parks the dataset for chunked buffer reads, and the parked dataset
 * stays until it is freed, the session ends or a later dataset goes out directly.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio.Devices
{
    /// <summary>
    /// A K40 in software. Speaks the device's binary protocol, so the code above
    /// the link (the dataset, user records and punch times arriving as
    /// device-local clock) runs as it will against the hardware; only the
    /// bottom socket differs.
    /// </summary>
    public sealed class ZkSimulator
    {
        /// <summary>
        /// Zero lets connect authenticate at once. Any other value leaves the session
        /// unauthenticated until an auth request passes CommKeyOk with the current session id.
        /// </summary>
        public uint CommKey;
        public string Serial = "ZK1234567890";
        public string Name = "K40";
        public string Platform = "ZMM220_TFT";
        public string Version = "Ver 6.60 Oct 5 2026";
        /// <summary>
        /// The get-time command returns this and set-time overwrites it. Handle changes it in no
        /// other way, so time stands still between calls unless a test moves it.
        /// </summary>
        public DateTime Clock = new DateTime(2026, 10, 5, 9, 0, 0);
        /// <summary>Bytes a dataset may take in one reply before the device moves to
        /// buffered transfer. Tests lower it rather than filling the device.</summary>
        public int DirectLimit = 1024;
        public readonly List<ZkProtocol.DeviceUser> Users = new List<ZkProtocol.DeviceUser>();
        /// <summary>
        /// Punch appends here and clear-attlog empties it. Each dataset request serialises the
        /// whole list again.
        /// </summary>
        public readonly List<ZkProtocol.Record> Records = new List<ZkProtocol.Record>();
        /// <summary>The dataset the last request prepared, held for chunked reads.</summary>
        byte[] _buffer;
        /// <summary>
        /// When set, Handle returns no replies and counts nothing, so the link's Receive yields
        /// null.
        /// </summary>
        public bool Silent;
        public int Connects;
        /// <summary>
        /// Commands and Log grow for every payload that parses, even one later refused for a stale
        /// session or missing auth.
        /// </summary>
        public int Commands;
        public readonly List<ushort> Log = new List<ushort>();

        /// <summary>
        /// This session state is shared across Handle calls. Every reply after connect carries
        /// _session, and a request with a different session is refused.
        /// </summary>
        ushort _session;
        bool _connected;
        bool _authed;

        /// <summary>
        /// Builds the 13-byte reply that announces a buffered dataset: byte 0 is zero and the total
        /// size is written twice, at offsets 1 and 5, so 3000 bytes appear at both.
        /// </summary>
        static byte[] Sized(uint size)
        {
            var b = new byte[13];
            b[0] = 0;
            ZkProtocol.Put32(b, 1, size);
            ZkProtocol.Put32(b, 5, size);
            return b;
        }

        public List<byte[]> Handle(byte[] payload)
        {
            var replies = new List<byte[]>();
            if (Silent) return replies;
            // A payload that ZkProtocol.Parse rejects gets no reply and is not counted.
            var p = ZkProtocol.Parse(payload);
            if (p == null) return replies;
            Commands++;
            Log.Add(p.Command);

            // Every later reply echoes the request's reply number and the current session.
            Func<ushort, byte[], byte[]> r = (cmd, data) => ZkProtocol.Build(cmd, _session, p.Reply, data);

            if (p.Command == ZkProtocol.CMD_CONNECT)
            {
                Connects++;
                // Each connect picks a new session id in 49152..65534. The first connect gives
                // 49152 + 37 = 49189 and the second 49226, so a host still holding an old id is
                // refused.
                _session = (ushort)(49152 + (Connects * 37) % 16383);
                _connected = true;
                _authed = CommKey == 0;
                replies.Add(ZkProtocol.Build(_authed ? ZkProtocol.CMD_ACK_OK : ZkProtocol.CMD_ACK_UNAUTH, _session, p.Reply, null));
                return replies;
            }
            // Anything but connect on a closed link or with a stale session id is answered with
            // 65532 and goes no further.
            if (!_connected || p.Session != _session)
            {
                replies.Add(r(65532, null));
                return replies;
            }
            if (p.Command == ZkProtocol.CMD_AUTH)
            {
                // A failed auth also clears an earlier success, so the session stays locked until
                // an auth passes.
                _authed = ZkProtocol.CommKeyOk(CommKey, _session, p.Data);
                replies.Add(r(_authed ? ZkProtocol.CMD_ACK_OK : ZkProtocol.CMD_ACK_UNAUTH, null));
                return replies;
            }
            if (!_authed)
            {
                replies.Add(r(ZkProtocol.CMD_ACK_UNAUTH, null));
                return replies;
            }

            switch (p.Command)
            {
                case ZkProtocol.CMD_EXIT:
                    _connected = false;
                    _buffer = null;
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, null));
                    break;
                case ZkProtocol.CMD_ENABLEDEVICE:
                case ZkProtocol.CMD_DISABLEDEVICE:
                case 1013:
                case 1014:
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, null));
                    break;
                case 1100:
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, ZkProtocol.Ascii(Version)));
                    break;
                case ZkProtocol.CMD_OPTIONS_RRQ:
                {
                    // The whole data field is the option key. Unknown keys get 2001 instead of a
                    // key=value answer.
                    string key = ZkProtocol.Str(p.Data, 0, p.Data.Length);
                    string val = null;
                    if (key == "~SerialNumber") val = Serial;
                    else if (key == "~DeviceName") val = Name;
                    else if (key == "~Platform") val = Platform;
                    replies.Add(val == null
                        ? r(2001, null)
                        : r(ZkProtocol.CMD_ACK_OK, ZkProtocol.Ascii(key + "=" + val)));
                    break;
                }
                case ZkProtocol.CMD_GET_TIME:
                {
                    var t = new byte[4];
                    ZkProtocol.Put32(t, 0, ZkProtocol.Time(Clock));
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, t));
                    break;
                }
                case ZkProtocol.CMD_SET_TIME:
                    if (p.Data.Length >= 4)
                    {
                        // Time data shorter than 4 bytes leaves Clock unchanged and is answered
                        // with 65531.
                        Clock = ZkProtocol.FromTime(ZkProtocol.Get32(p.Data, 0));
                        replies.Add(r(ZkProtocol.CMD_ACK_OK, null));
                    }
                    else replies.Add(r(65531, null));
                    break;
                case ZkProtocol.CMD_GET_FREE_SIZES:
                {
                    // A 92-byte block with the current counts at offsets 16 and 32, fixed
                    // capacities 3000 and 100000 at 60 and 64, and the remaining room at 72 and
                    // 76.
                    var f = new byte[92];
                    ZkProtocol.Put32(f, 16, (uint)Users.Count);
                    ZkProtocol.Put32(f, 24, 0);
                    ZkProtocol.Put32(f, 32, (uint)Records.Count);
                    ZkProtocol.Put32(f, 60, 3000);
                    ZkProtocol.Put32(f, 64, 100000);
                    ZkProtocol.Put32(f, 72, (uint)(3000 - Users.Count));
                    ZkProtocol.Put32(f, 76, (uint)(100000 - Records.Count));
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, f));
                    break;
                }
                case 1503:
                {
                    if (p.Data.Length < 11) { replies.Add(r(65531, null)); break; }
                    // The selector is read at offset 1 and the count field at offset 3. Here 13
                    // selects attendance records, 9 with 5 selects users, and any other pair gets
                    // 65533.
                    ushort fct = ZkProtocol.Get16(p.Data, 1);
                    int n = (int)ZkProtocol.Get32(p.Data, 3);
                    var records = new List<byte[]>();
                    if (fct == 13)
                    {
                        foreach (var x in Records) records.Add(ZkProtocol.WriteRecord(x));
                    }
                    else if (fct == 9 && n == 5)
                    {
                        foreach (var u in Users) records.Add(ZkProtocol.WriteUser(u));
                    }
                    else { replies.Add(r(65533, null)); break; }
                    // With the default DirectLimit of 1024, a 900-byte dataset goes back as one
                    // data reply, while a 3000-byte one is kept in _buffer and only its size is
                    // sent.
                    var blob = ZkProtocol.Dataset(records);
                    // Above the limit the device will not send it in one block:
                    // it reports the size and the host reads it in chunks.
                    if (blob.Length <= DirectLimit)
                    {
                        replies.Add(r(ZkProtocol.CMD_DATA, blob));
                        // A direct answer drops any dataset left from an earlier buffered request.
                        _buffer = null;
                    }
                    else
                    {
                        _buffer = blob;
                        replies.Add(r(ZkProtocol.CMD_ACK_OK, Sized((uint)blob.Length)));
                    }
                    break;
                }
                case ZkProtocol.CMD_READ_BUFFER:
                {
                    if (_buffer == null || p.Data.Length < 8)
                    { replies.Add(r(65531, null)); break; }
                    int off = (int)ZkProtocol.Get32(p.Data, 0);
                    int len = (int)ZkProtocol.Get32(p.Data, 4);
                    // The offset must fall inside the buffer. The length is then clamped to what
                    // remains.
                    if (off < 0 || off >= _buffer.Length) { replies.Add(r(65531, null)); break; }
                    len = Math.Min(len, _buffer.Length - off);
                    var hdr = new byte[8];
                    ZkProtocol.Put32(hdr, 0, (uint)len);
                    // The header carries the clamped length at offset 0 and 16 in byte 5, and it
                    // goes out ahead of the data replies.
                    hdr[5] = 16;
                    replies.Add(r(1500, hdr));
                    // Data goes out in replies of up to 1024 bytes, followed by an
                    // acknowledgement. Reading 2500 bytes from offset 0 yields chunks of 1024,
                    // 1024 and 452. The buffer is kept afterwards, so the host can read it again
                    // until it frees it.
                    for (int i = 0; i < len; i += 1024)
                    {
                        int c = Math.Min(1024, len - i);
                        var d = new byte[c];
                        Array.Copy(_buffer, off + i, d, 0, c);
                        replies.Add(r(ZkProtocol.CMD_DATA, d));
                    }
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, null));
                    break;
                }
                case ZkProtocol.CMD_FREE_DATA:
                    // After this, buffer reads answer 65531 until another dataset is parked.
                    _buffer = null;
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, null));
                    break;
                case ZkProtocol.CMD_CLEAR_ATTLOG:
                    Records.Clear();
                    replies.Add(r(ZkProtocol.CMD_ACK_OK, null));
                    break;
                default:
                    replies.Add(r(65533, null));
                    break;
            }
            return replies;
        }

        /// <summary>A person at the clock: adds a record carrying the device UID
        /// of the user with that user id, or 0 when there is none.</summary>
        public ZkProtocol.Record Punch(string userId, DateTime at, int state, int verify)
        {
            // Find returns the first user with that id. The record is added even when no user
            // matches, with Uid 0.
            var u = Users.Find(x => x.UserId == userId);
            var rec = new ZkProtocol.Record { Uid = u != null ? u.Uid : 0, UserId = userId, Time = at, State = state, Verify = verify };
            Records.Add(rec);
            return rec;
        }
    }

    /// <summary>An IDeviceLink backed by the simulator (wire-level tests).</summary>
    public sealed class ZkSimLink : IDeviceLink
    {
        public readonly ZkSimulator Sim;
        /// <summary>
        /// Replies wait here in the order Handle produced them.
        /// </summary>
        readonly Queue<byte[]> _in = new Queue<byte[]>();
        public int Sent;

        public ZkSimLink(ZkSimulator sim) { Sim = sim; }

        public void Send(byte[] payload)
        {
            Sent++;
            // Handle runs synchronously, so every reply to a request is queued before Send
            // returns.
            foreach (var r in Sim.Handle(payload)) _in.Enqueue(r);
        }

        /// <summary>
        /// The timeout is ignored: an empty queue returns null at once, which is also what a Silent
        /// simulator produces.
        /// </summary>
        public byte[] Receive(int timeoutMs) { return _in.Count > 0 ? _in.Dequeue() : null; }

        public void Dispose() { }
    }
}
