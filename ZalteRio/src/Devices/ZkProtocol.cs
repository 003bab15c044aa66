using System;
using System.Collections.Generic;
using System.Text;

namespace ZalteRio.Devices
{
    /// <summary>
    /// The ZKTeco terminal protocol (K40 and kin), one packet at a time:
    ///   command u16 | checksum u16 | session u16 | reply counter u16 | data
    /// all little-endian. The checksum is the 16-bit ones'-complement sum of the packet
    /// with the checksum field zeroed. Times are the device's own packed local clock.
    /// Datasets (attendance log, users) are a u32 byte count followed by fixed-size
    /// records: 40 bytes per punch, 72 per user.
    /// </summary>
    public static class ZkProtocol
    {
        public const ushort CMD_OPTIONS_RRQ = 11;
        public const ushort CMD_CLEAR_ATTLOG = 15;
        public const ushort CMD_GET_FREE_SIZES = 50;
        public const ushort CMD_GET_TIME = 201;
        public const ushort CMD_SET_TIME = 202;
        public const ushort CMD_CONNECT = 1000;
        public const ushort CMD_EXIT = 1001;
        public const ushort CMD_ENABLEDEVICE = 1002;
        public const ushort CMD_DISABLEDEVICE = 1003;
        public const ushort CMD_AUTH = 1102;
        public const ushort CMD_DATA = 1501;
        public const ushort CMD_FREE_DATA = 1502;
        public const ushort CMD_READ_BUFFER = 1504;
        public const ushort CMD_ACK_OK = 2000;
        public const ushort CMD_ACK_UNAUTH = 2005;

        public const int RecordSize = 40;
        public const int UserSize = 72;

        /// <summary>One punch in the attendance log.</summary>
        public sealed class Record
        {
            public int Uid;                  // the device's internal user number
            public string UserId = "";       // the enrolment code people know
            public DateTime Time;            // device-local
            public int State;                // 0 in, 1 out, 2 break out, 3 break in, 4 OT in, 5 OT out
            public int Verify;               // 0 password, 1 fingerprint, 2 card, 15 face ...
        }

        /// <summary>One enrolled user.</summary>
        public sealed class DeviceUser
        {
            public int Uid;
            public string UserId = "";
            public string Name = "";
        }

        /// <summary>A packet as read off the wire.</summary>
        public sealed class Packet
        {
            public ushort Command;
            public ushort Session;
            public ushort Reply;
            public byte[] Data = new byte[0];
        }

        public static byte[] Build(ushort command, ushort session, ushort reply, byte[] data)
        {
            int n = data == null ? 0 : data.Length;
            var b = new byte[8 + n];
            Put16(b, 0, command);
            Put16(b, 4, session);
            Put16(b, 6, reply);
            if (n > 0) Array.Copy(data, 0, b, 8, n);
            Put16(b, 2, Checksum(b));
            return b;
        }

        /// <summary>Null when the bytes are too short for a header or the checksum does not hold.</summary>
        public static Packet Parse(byte[] b)
        {
            if (b == null || b.Length < 8) return null;
            var copy = (byte[])b.Clone();
            copy[2] = 0; copy[3] = 0;
            if (Checksum(copy) != Get16(b, 2)) return null;
            var p = new Packet { Command = Get16(b, 0), Session = Get16(b, 4), Reply = Get16(b, 6), Data = new byte[b.Length - 8] };
            Array.Copy(b, 8, p.Data, 0, p.Data.Length);
            return p;
        }

        static ushort Checksum(byte[] p)
        {
            int sum = 0, i = 0;
            for (; i + 1 < p.Length; i += 2)
            {
                sum += p[i] | (p[i + 1] << 8);
                if (sum > 0xFFFF) sum -= 0xFFFF;
            }
            if (i < p.Length) sum += p[p.Length - 1];
            while (sum > 0xFFFF) sum -= 0xFFFF;
            sum = ~sum;
            while (sum < 0) sum += 0xFFFF;
            return (ushort)sum;
        }

        // ------------------------------------------------------------ fields

        public static void Put16(byte[] b, int off, ushort v)
        {
            b[off] = (byte)v;
            b[off + 1] = (byte)(v >> 8);
        }

        public static void Put32(byte[] b, int off, uint v)
        {
            b[off] = (byte)v;
            b[off + 1] = (byte)(v >> 8);
            b[off + 2] = (byte)(v >> 16);
            b[off + 3] = (byte)(v >> 24);
        }

        public static ushort Get16(byte[] b, int off)
        {
            return (ushort)(b[off] | (b[off + 1] << 8));
        }

        public static uint Get32(byte[] b, int off)
        {
            return (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24));
        }

        /// <summary>Text in a fixed field, up to the first NUL.</summary>
        public static string Str(byte[] b, int off, int len)
        {
            int end = off;
            while (end < off + len && end < b.Length && b[end] != 0) end++;
            return Encoding.UTF8.GetString(b, off, end - off);
        }

        public static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s ?? "");
        }

        static void PutStr(byte[] b, int off, int len, string s)
        {
            var t = Encoding.UTF8.GetBytes(s ?? "");
            Array.Copy(t, 0, b, off, Math.Min(len, t.Length));
        }

        /// <summary>The device's packed clock: seconds in a calendar of 31-day months from 2000.</summary>
        public static uint Time(DateTime t)
        {
            return (uint)(((((t.Year % 100) * 12 * 31) + ((t.Month - 1) * 31) + t.Day - 1) * 86400)
                + (t.Hour * 60 + t.Minute) * 60 + t.Second);
        }

        public static DateTime FromTime(uint v)
        {
            int second = (int)(v % 60); v /= 60;
            int minute = (int)(v % 60); v /= 60;
            int hour = (int)(v % 24); v /= 24;
            int day = (int)(v % 31) + 1; v /= 31;
            int month = (int)(v % 12) + 1; v /= 12;
            return new DateTime((int)v + 2000, month, day, hour, minute, second);
        }

        // ------------------------------------------------------------ datasets

        public static byte[] WriteRecord(Record r)
        {
            var b = new byte[RecordSize];
            Put16(b, 0, (ushort)r.Uid);
            PutStr(b, 2, 24, r.UserId);
            b[26] = (byte)r.Verify;
            Put32(b, 27, Time(r.Time));
            b[31] = (byte)r.State;
            return b;
        }

        public static byte[] WriteUser(DeviceUser u)
        {
            var b = new byte[UserSize];
            Put16(b, 0, (ushort)u.Uid);
            PutStr(b, 11, 24, u.Name);
            PutStr(b, 48, 24, u.UserId);
            return b;
        }

        /// <summary>The records after their total byte count.</summary>
        public static byte[] Dataset(List<byte[]> records)
        {
            int n = 0;
            foreach (var r in records) n += r.Length;
            var b = new byte[4 + n];
            Put32(b, 0, (uint)n);
            int o = 4;
            foreach (var r in records) { Array.Copy(r, 0, b, o, r.Length); o += r.Length; }
            return b;
        }

        // ------------------------------------------------------------ comm key

        /// <summary>
        /// Does a CMD_AUTH payload prove the comm key for this session? The host folds the
        /// key's bits with the session id, masks it with "ZKSO", swaps the halves and masks
        /// again with one tick byte, which it sends in the third place.
        /// </summary>
        public static bool CommKeyOk(uint key, ushort session, byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            uint k = 0;
            for (int i = 0; i < 32; i++)
                k = (k << 1) | ((key >> i) & 1u);
            k += session;
            var m = new byte[4];
            Put32(m, 0, k);
            m[0] ^= (byte)'Z'; m[1] ^= (byte)'K'; m[2] ^= (byte)'S'; m[3] ^= (byte)'O';
            var s = new byte[] { m[2], m[3], m[0], m[1] };
            byte t = data[2];
            return data[0] == (byte)(s[0] ^ t) && data[1] == (byte)(s[1] ^ t) && data[3] == (byte)(s[3] ^ t);
        }
    }
}
