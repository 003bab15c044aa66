using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ZalteRio;
using ZalteRio.Devices;

namespace SolsaTec.Shell
{
    // The attendance bridge: every BridgePollMs the till reads the clocks listed in bridge.json
    // on the shop's LAN and posts what each one holds to the cloud (BridgePath), one body per
    // clock. A clock's cursor moves, and bridge.json is written back, only once the cloud has
    // taken the body, so punches read while offline are read again on the next poll.
    public sealed partial class TillEngine
    {
        private const int BridgeMaxEvents = 1000;
        private const string BridgeWallFormat = "yyyy-MM-dd HH:mm:ss";

        // Clocks belong to staff attendance: the bridge runs when that switch and plan are on.
        public bool BridgeOn { get { return Feature(StaffKeys.Switch); } }

        public void StartBridge()
        {
            var t = new Timer(delegate (object? s)
            {
                try
                {
                    PollBridge();
                }
                catch (Exception ex)
                {
                    Log("bridge: " + ex.Message);
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
            if (Interlocked.CompareExchange(ref _bridgeTimer, t, null) != null)
            {
                t.Dispose();
                return;
            }
            t.Change(0, BridgePollMs);
        }

        public void StopBridge()
        {
            var t = Interlocked.Exchange(ref _bridgeTimer, null!);
            if (t != null)
            {
                t.Dispose();
            }
        }

        /// One pass over the clocks; the number of punches the cloud took. A pass still running
        /// makes this one return 0 at once.
        public int PollBridge()
        {
            if (Api == null || !Monitor.TryEnter(_bridgeLock))
            {
                return 0;
            }
            try
            {
                _bridgePolls++;
                _bridge = LoadBridge();
                if (_bridge.Count == 0)
                {
                    return 0;
                }
                int sent = 0;
                foreach (var d in _bridge)
                {
                    if (!d.Enabled)
                    {
                        continue;
                    }
                    d.LastPoll = Stamps.Iso(Now());
                    d.LastError = d.Check();
                    if (d.LastError.Length > 0)
                    {
                        continue;
                    }
                    var poll = ReadClock(d);
                    if (!poll.Ok)
                    {
                        d.LastError = poll.Error;
                        Log("bridge: " + d.Id + ": " + poll.Error);
                        continue;
                    }
                    try
                    {
                        Call(() => Api.Post(BridgePath, poll.Body(d.Id)));
                    }
                    catch (Exception ex)
                    {
                        d.LastError = ex.Message;
                        Log("bridge: " + d.Id + ": not posted: " + ex.Message);
                        continue;
                    }
                    d.LastTime = poll.NextLastTime;
                    d.LastSerial = poll.NextLastSerial;
                    d.LastCount = poll.Punches.Count;
                    d.DeviceClock = poll.Clock;
                    d.DriftSec = poll.DriftSec;
                    if (poll.Serial.Length > 0)
                    {
                        d.Serial = poll.Serial;
                    }
                    if (poll.Users.Count > 0)
                    {
                        d.Users = poll.Users.Count;
                    }
                    sent += poll.Punches.Count;
                }
                SaveBridge(_bridge);
                return sent;
            }
            finally
            {
                Monitor.Exit(_bridgeLock);
            }
        }

        // Reads one clock past its cursor. Only Hikvision terminals have a reader (HikPull);
        // a ZK or Anviz clock in the list gets an error and is not read.
        private BridgePoll ReadClock(BridgeDevice d)
        {
            var poll = new BridgePoll { NextLastTime = d.LastTime, NextLastSerial = d.LastSerial };
            if (d.Brand != BridgeDevice.Hik)
            {
                poll.ErrorCode = "unsupported";
                poll.Error = "no reader for " + d.Brand + " clocks";
                return poll;
            }
            try
            {
                using (var link = BridgeLinks.Http(d.Host, d.PortOrDefault, BridgeTimeoutMs))
                {
                    var hik = new HikPull(link, d.User, d.Password, BridgeTimeoutMs);
                    var info = hik.DeviceInfo();
                    poll.Serial = info["serialNumber"];
                    poll.Firmware = info["firmwareVersion"];
                    var clock = hik.Time();
                    var now = Now();
                    var at = clock == DateTimeOffset.MinValue ? now : clock;
                    if (clock != DateTimeOffset.MinValue)
                    {
                        poll.Clock = Wall(clock);
                        poll.DriftSec = (int)(clock - now).TotalSeconds;
                    }
                    // The time range only narrows the search; the serial decides what is new.
                    var from = d.LastTimeDay == DateTime.MinValue
                        ? new DateTimeOffset(2000, 1, 1, 0, 0, 0, at.Offset)
                        : new DateTimeOffset(d.LastTimeDay, at.Offset);
                    foreach (var e in hik.Events(from, at.AddDays(1), BridgeMaxEvents))
                    {
                        DateTimeOffset t;
                        if (e.SerialNo <= poll.NextLastSerial || !Stamps.TryParseIso(e.Time, out t))
                        {
                            continue;
                        }
                        poll.NextLastSerial = e.SerialNo;
                        poll.NextLastTime = Wall(t);
                        // Door buttons and remote openings move the cursor but are no punch.
                        if (!HikPull.IsVerified(e.MinorType))
                        {
                            continue;
                        }
                        poll.Punches.Add(new BridgePunch
                        {
                            Code = e.EmployeeNo,
                            Time = Wall(t),
                            Status = AttFiles.StatusOf(e.AttendanceStatus),
                            Verify = e.Verify,
                            Name = e.Name,
                            Serial = e.SerialNo,
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                poll.ErrorCode = ex is HikPull.DeviceException de ? de.Code : "offline";
                poll.Error = ex.Message;
            }
            return poll;
        }

        private static string Wall(DateTimeOffset t)
        {
            return Stamps.Local(t).ToString(BridgeWallFormat, CultureInfo.InvariantCulture);
        }

        // bridge.json: {"devices":[BridgeDevice.ToJson, ...]}; none when the file is absent.
        private List<BridgeDevice> LoadBridge()
        {
            var list = new List<BridgeDevice>();
            if (!File.Exists(BridgeFilePath))
            {
                return list;
            }
            foreach (var o in JsonText.Arr(JsonText.ParseObject(File.ReadAllText(BridgeFilePath)), "devices"))
            {
                var d = BridgeDevice.FromJson(o);
                if (d != null)
                {
                    list.Add(d);
                }
            }
            return list;
        }

        private void SaveBridge(List<BridgeDevice> devices)
        {
            var arr = new List<object>();
            foreach (var d in devices)
            {
                arr.Add(d.ToJson());
            }
            DurableFiles.Write(BridgeFilePath, new UTF8Encoding(false).GetBytes(JsonText.Write(JsonText.Obj().Set("devices", arr))));
        }
    }
}
