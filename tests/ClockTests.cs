using ClockStandIn;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SolsaTec.Shell;
using SolsaTec.Stubs.Cloud;
using ZalteRio;
using ZalteRio.Devices;
using Xunit;

namespace SolsaTec.Tests;

public class ClockTests
{
    /// <summary>
    /// A fixed moment with its own offset, so simulated pass times do not depend on the machine's
    /// clock or time zone.
    /// </summary>
    static readonly DateTimeOffset T0 = new DateTimeOffset(2026, 10, 5, 8, 0, 0, TimeSpan.FromHours(4));

    // Hik: HikPull over TcpHttpLink to the simulator on a socket.
    [Fact]
    public void HikPull_reads_info_time_and_events_with_digest_login_over_tcp()
    {
        // Passes come back in the order they are added here: events[0] is the first call below and
        // events[36] the last pass of the loop.
        var sim = new HikSimulator();
        sim.Pass("7", "Mona", T0, 1, "checkIn");                  // card
        sim.Pass("7", "Mona", T0.AddHours(8), 38, "checkOut");    // fingerprint
        // The two passes above plus these 35 give the 37 events asserted below, so Events must
        // follow the simulator's paging to return them all.
        for (int i = 0; i < 35; i++) sim.Pass("9", "Omar", T0.AddMinutes(i), 75, "");   // face, two pages
        // Port 0 lets the listener take a free port, read back through clock.Port; both the
        // listener and the link are disposed when the test ends.
        using var clock = ClockListener.Hik(sim, 0);
        using var link = new TcpHttpLink("127.0.0.1", clock.Port, 3000);

        var pull = new HikPull(link, "admin", "Hik12345", 3000);
        Assert.Equal("DS-K1T341AMF20260101", pull.DeviceInfo()["serialNumber"]);
        Assert.Equal(sim.Clock, pull.Time());
        // The window runs from T0 to a day later, wide enough to hold the pass eight hours in as
        // well as the 35 minute-spaced ones.
        var events = pull.Events(T0, T0.AddDays(1), 100);
        Assert.Equal(37, events.Count);
        Assert.Equal(1, sim.Challenges);                           // the nonce was kept after the first 401
        // A tuple compares three fields at once: the first pass was given minor code 1 and status
        // checkIn, and its verify mode must come back as card.
        Assert.Equal(("7", "card", "checkIn"), (events[0].EmployeeNo, events[0].Verify, events[0].AttendanceStatus));
        Assert.Equal("fingerprint", events[1].Verify);             // the minor code, not the reader's mode text
        Assert.Equal("face", events[36].Verify);

        // A second client on the same link with a wrong password must fail with a DeviceException
        // whose Code is auth.
        var wrong = new HikPull(link, "admin", "wrong", 3000);
        Assert.Equal("auth", Assert.Throws<HikPull.DeviceException>(() => wrong.Time()).Code);
    }

    // A terminal that answers chunked, with a character split across two chunks.
    [Fact]
    public void TcpHttpLink_joins_a_chunked_answer()
    {
        // The body is 19 bytes in UTF-8: nine for the opening brace, the key and the quotes, two
        // for the accented capital, six for the rest of the word and two for the closing quote and
        // brace.
        var body = Encoding.UTF8.GetBytes("{\"name\":\"\u00c9tienne\"}");
        // The accented letter occupies bytes 9 and 10, so a cut at 10 leaves half of it in each
        // chunk; the link must join the bytes before decoding them as text.
        int cut = 10;                                                // inside the two bytes of É
        var chunked = new MemoryStream();
        // Put writes ASCII framing (status line, chunk sizes, CRLFs), while the body bytes go in
        // raw through Write.
        void Put(string text) { var t = Encoding.ASCII.GetBytes(text); chunked.Write(t, 0, t.Length); }
        // The first chunk size is 10 in hex, written a, and it carries the chunk extension ;ext=1,
        // which the reader has to skip.
        Put("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n" + cut.ToString("x") + ";ext=1\r\n");
        chunked.Write(body, 0, cut);
        // The second chunk size is 19 minus 10, so 9, followed by the remaining body bytes.
        Put("\r\n" + (body.Length - cut).ToString("x") + "\r\n");
        chunked.Write(body, cut, body.Length - cut);
        // A zero-size chunk and an empty trailer end the body.
        Put("\r\n0\r\n\r\n");
        // A plain listener stands in for the terminal so that the exact bytes on the wire are
        // under the test's control.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var request = Task.Run(() =>
        {
            using var c = server.AcceptTcpClient();
            var s = c.GetStream();
            // Bytes are read one at a time until the head ends in a blank line, that is when the
            // last byte and the one two before it are both LF, as in CRLF CRLF. The count check
            // keeps those index expressions in range.
            var head = new List<byte>();
            while (head.Count < 4 || head[^1] != 10 || head[^3] != 10) head.Add((byte)s.ReadByte());
            // The whole chunked answer goes out as soon as the head is in; the server reads
            // nothing past the blank line.
            s.Write(chunked.ToArray());
            // The head is returned so the test can check the request line the link wrote.
            return Encoding.ASCII.GetString(head.ToArray());
        });

        var x = new HttpExchange { Method = "POST", Path = "/ISAPI/x" };
        // Send returns once the answer is read and stores Status and ResponseBody on the exchange
        // object itself.
        new TcpHttpLink("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port, 3000).Send(x, 0);
        // The listener is stopped only after Send returns, by which time its single connection has
        // been accepted.
        server.Stop();
        Assert.StartsWith("POST /ISAPI/x HTTP/1.1", request.Result);
        // The decoded body must hold the accented letter whole, not two broken halves.
        Assert.Equal((200, "{\"name\":\"\u00c9tienne\"}"), (x.Status, x.ResponseBody));
    }

    // ZK: the simulator behind a TCP device link, packets as ZkProtocol builds them.
    [Fact]
    public void ZkSimulator_answers_connect_users_records_and_clear_over_tcp()
    {
        // The simulator's Users and Records lists are plain lists that the test reads directly
        // after the clear command.
        var sim = new ZkSimulator();
        sim.Users.Add(new ZkProtocol.DeviceUser { Uid = 1, UserId = "101", Name = "Mona" });
        // The asserts on the second record show where the last two arguments land: the third
        // argument at record offset 31 and the fourth at offset 26.
        sim.Punch("101", new DateTime(2026, 10, 5, 8, 1, 2), 0, 1);
        sim.Punch("102", new DateTime(2026, 10, 5, 8, 3, 4), 1, 15);
        using var clock = ClockListener.Zk(sim, 0);
        using var link = new SocketBridgeLinks().Tcp("127.0.0.1", clock.Port, 3000);
        // reply is pre-incremented inside Ask, so the first packet carries reply number 1 and each
        // later packet the next number.
        ushort reply = 0;
        ZkProtocol.Packet Ask(ushort cmd, ushort session, byte[] data)
        {
            // Each Ask is one request and one reply over the same link, with 3000 passed as the
            // receive timeout.
            link.Send(ZkProtocol.Build(cmd, session, ++reply, data));
            return ZkProtocol.Parse(link.Receive(3000));
        }
        byte[] Dataset(ushort command, uint fct)
        {
            // The 11-byte body has 1 in byte 0, a 16-bit value at offset 1 and a 32-bit value at
            // offset 3; the remaining bytes stay zero.
            var q = new byte[11];
            q[0] = 1;
            ZkProtocol.Put16(q, 1, command);
            ZkProtocol.Put32(q, 3, fct);
            return q;
        }

        // Connecting goes out with session 0, and the answer hands back the session that every
        // later packet carries.
        var hello = Ask(ZkProtocol.CMD_CONNECT, 0, null);
        Assert.Equal(ZkProtocol.CMD_ACK_OK, hello.Command);
        ushort s = hello.Session;
        // A packet with a session one above the assigned one gets a different command back, so the
        // simulator checks the session on each packet.
        Assert.Equal((ushort)65532, Ask(ZkProtocol.CMD_GET_TIME, (ushort)(s + 1), null).Command);   // another session

        // Both dataset requests use command 1503; judging by the replies, a first parameter of 9
        // returns users and 13 returns attendance records.
        var users = Ask(1503, s, Dataset(9, 5));
        Assert.Equal(ZkProtocol.CMD_DATA, users.Command);
        // The reply data starts with a 32-bit byte count, which for one user is exactly UserSize.
        Assert.Equal((uint)ZkProtocol.UserSize, ZkProtocol.Get32(users.Data, 0));
        // The first user record starts after the 4-byte count; its name sits at offset 11 and its
        // user id at offset 48, each in a 24-byte field.
        Assert.Equal(("101", "Mona"), (ZkProtocol.Str(users.Data, 4 + 48, 24), ZkProtocol.Str(users.Data, 4 + 11, 24)));

        var att = Ask(1503, s, Dataset(13, 0));
        // Two punches make the byte count 2 × RecordSize.
        Assert.Equal((uint)(2 * ZkProtocol.RecordSize), ZkProtocol.Get32(att.Data, 0));
        // This is the offset of the second record: the 4-byte count plus one whole record.
        int second = 4 + ZkProtocol.RecordSize;
        // Within a record the user id starts at offset 2 in a 24-byte field, and the packed time
        // is at offset 27.
        Assert.Equal("102", ZkProtocol.Str(att.Data, second + 2, 24));
        Assert.Equal(new DateTime(2026, 10, 5, 8, 3, 4), ZkProtocol.FromTime(ZkProtocol.Get32(att.Data, second + 27)));
        Assert.Equal(((byte)15, (byte)1), (att.Data[second + 26], att.Data[second + 31]));

        // Clearing removes attendance records only; users stay, and a fresh record request reports
        // a byte count of zero.
        Assert.Equal(ZkProtocol.CMD_ACK_OK, Ask(ZkProtocol.CMD_CLEAR_ATTLOG, s, null).Command);
        Assert.Empty(sim.Records);
        Assert.Single(sim.Users);
        Assert.Equal(0u, ZkProtocol.Get32(Ask(1503, s, Dataset(13, 0)).Data, 0));
        // Exit ends the session with an OK answer.
        Assert.Equal(ZkProtocol.CMD_ACK_OK, Ask(ZkProtocol.CMD_EXIT, s, null).Command);
    }

    // A clock as bridge.json holds it, as the page may read it back, and the refusals.
    [Fact]
    public void BridgeDevice_round_trips_masks_secrets_and_refuses_a_bad_clock_with_its_key()
    {
        // The host arrives padded with spaces, no port is given, and last_serial is stored as a
        // number.
        var d = BridgeDevice.FromJson(JsonText.Parse(
            "{\"id\":\"front\",\"brand\":\"hik\",\"host\":\" 127.0.0.1 \",\"user\":\"admin\",\"password\":\"Hik12345\",\"last_serial\":1004}"));
        // Host is trimmed, a hik clock without a port defaults to 80, and an empty Check result
        // means there is no refusal key.
        Assert.Equal(("127.0.0.1", 80, 1004L, ""), (d.Host, d.PortOrDefault, d.LastSerial, d.Check()));
        // Writing, reading back and writing again must give the same text, so a round trip neither
        // loses nor reshapes any field.
        Assert.Equal(d.ToJson().ToString(), BridgeDevice.FromJson(JsonText.Parse(d.ToJson().ToString())).ToJson().ToString());
        var pub = d.ToPublicJson();
        // The public form replaces the password with the marker set and gives an empty key.
        Assert.Equal(("set", ""), ((string)pub["password"], (string)pub["key"]));

        // Each refusal is a translation key: a missing password gives the login key, a port of
        // 70000 the port key, and a missing id the device key.
        Assert.Equal("att_br_err_login", BridgeDevice.FromJson(JsonText.Parse("{\"id\":\"a\",\"brand\":\"hik\",\"host\":\"h\",\"user\":\"admin\"}")).Check());
        Assert.Equal("att_br_err_port", BridgeDevice.FromJson(JsonText.Parse("{\"id\":\"a\",\"host\":\"h\",\"port\":70000}")).Check());
        Assert.Equal("att_br_err_device", BridgeDevice.FromJson(JsonText.Parse("{\"host\":\"h\"}")).Check());
        // An object with neither id nor host yields null, not a device that carries a refusal.
        Assert.Null(BridgeDevice.FromJson(JsonText.Parse("{\"name\":\"nothing\"}")));
    }

    // From the program's start: a paired till restarts with bridge.json naming a
    // simulated terminal, its bridge posts the punches to the cloud stand-in, and only once.
    [Fact]
    public void Till_bridge_posts_a_clocks_new_punches_to_the_cloud_once()
    {
        var seed = JsonNode.Parse(CloudStandInServer.DefaultSeed());
        seed["settings"]["feat_staff"] = "1";                      // staff attendance on (the shop plan has it)
        var cloud = new CloudStandInServer(seed.ToJsonString(), new[] { "123456" });
        // Binding port 0 and then stopping frees a port number for the cloud, which binds it next.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        cloud.Start(port);
        var sim = new HikSimulator();
        sim.Pass("7", "Mona", T0, 1, "checkIn");
        // This pass has no employee, so the bridge must skip it; only two of the three passes
        // become punches.
        sim.Pass("", "", T0.AddMinutes(1), 21, "");                  // door opened by its button: no punch
        sim.Pass("8", "Omar", T0.AddMinutes(2), 75, "checkOut");
        using var clock = ClockListener.Hik(sim, 0);
        // A fresh temp folder holds the till's identity, bundle and bridge.json, and it is deleted
        // in finally.
        var home = Path.Combine(Path.GetTempPath(), "clock-" + Guid.NewGuid().ToString("N"));
        var wire = new BridgeWire();
        // Each call builds a new engine over the same folder, so the second engine finds the
        // pairing the first one saved. Logs are dropped, and every cloud call goes through the
        // shared wire.
        TillEngine Till()
        {
            var store = new ProfileIdentityStore(home);
            return new TillEngine(new TillIdentity(store), store, home, null) { Transport = wire, Log = s => { } };
        }
        try
        {
            // The first engine only pairs and fetches the bundle, then stops, so bridge.json is
            // written while no engine is running.
            var first = Till();
            first.Start();
            first.Pair(cloud.BaseUrl, "123456", "Till 1");
            first.EnsureBundle();
            first.Stop();
            // The device entry points at the simulator's port with its login, and no last_serial
            // is given.
            File.WriteAllText(Path.Combine(home, TillEngine.BridgeFile), "{\"devices\":[{\"id\":\"front\",\"brand\":\"hik\",\"host\":\"127.0.0.1\",\"port\":"
                + clock.Port + ",\"user\":\"admin\",\"password\":\"Hik12345\"}]}");

            var till = Till();
            // A 200 ms poll lets the bridge run several times within the wait below.
            till.BridgePollMs = 200;
            till.Start();
            // Waits up to 100 × 100 ms, ten seconds in all, for two successful bridge posts.
            for (int i = 0; i < 100 && wire.Count < 2; i++) Thread.Sleep(100);
            till.Stop();

            Assert.True(wire.Count >= 2, "the bridge posted " + wire.Count + " time(s)");
            // The first post carries both punches and the second carries none, so punches already
            // sent are not sent again.
            Assert.Equal(2L, JsonText.Long(JsonText.Parse(wire.Answers[0]), "punches"));
            Assert.Equal(0L, JsonText.Long(JsonText.Parse(wire.Answers[1]), "punches"));
            var body = JsonText.Parse(wire.Bodies[0]);
            Assert.Equal(("front", "DS-K1T341AMF20260101"), (JsonText.Str(body, "device"), JsonText.Str(body, "serial")));
            // Index 1 is the second punch. It carries code 8 and the time T0 plus two minutes,
            // written as the terminal's local clock time without an offset. Its status is 1 for
            // checkOut and its verify mode is face.
            var punch = JsonText.Arr(body, "punches")[1];
            Assert.Equal(("8", "2026-10-05 08:02:00", 1L, "face"),
                (JsonText.Str(punch, "code"), JsonText.Str(punch, "time"), JsonText.Long(punch, "status"), JsonText.Str(punch, "verify")));
            // The bridge writes its progress back into bridge.json; reading the file shows what it
            // kept.
            var kept = BridgeDevice.FromJson(JsonText.Arr(JsonText.Parse(File.ReadAllText(Path.Combine(home, TillEngine.BridgeFile))), "devices")[0]);
            // The third event is the last pass read, so LastSerial is its serial and LastTime that
            // punch's time, with no error recorded.
            Assert.Equal((sim.Events[2].SerialNo, "2026-10-05 08:02:00", ""), (kept.LastSerial, kept.LastTime, kept.LastError));
        }
        finally
        {
            cloud.Stop();
            // A failed delete of the temp folder is ignored so that it cannot replace the test's
            // own outcome.
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }

    // A devices file with three brands, a repeated id, a broken line and a bad clock;
    // then settings with values out of range, clamped on load and refused by the form's check.
    [Fact]
    public void AttDevice_lines_and_AttSettings_come_back_checked_clamped_and_refused_with_their_keys()
    {
        // ParseLines drops the comment line and the unparsable line. The later d2 line replaces
        // the earlier one in the earlier one's place, as the name Store room shows.
        var list = AttDevice.ParseLines(new[] {
            "# attendance devices",
            "{\"id\":\"d1\",\"name\":\"Front door\",\"brand\":\"ZKTeco\",\"serial\":\" ckj-1234 56 \",\"route\":\"ftp\",\"status\":\"ok\",\"meaning\":\"first_last\",\"zone\":\"Asia/Dubai\",\"trusted\":false,\"drift\":-3}",
            "{\"id\":\"d2\",\"name\":\"Store\",\"brand\":\"Hikvision\",\"route\":\"bridge\",\"status\":\"maybe\",\"meaning\":\"sideways\",\"branch\":\"\",\"since\":\"01/10/2026\"}",
            "{not json",
            "{\"id\":\"d3\",\"name\":\"Gate\",\"brand\":\"Anviz\",\"zone\":\"Mars/Olympus\"}",
            "{\"id\":\"d2\",\"name\":\"Store room\",\"brand\":\"Hikvision\",\"route\":\"bridge\"}",
        });
        Assert.Equal(new[] { "d1", "d2", "d3" }, list.Select(d => d.Id));
        var zk = list[0];
        // The serial is trimmed, upper-cased and loses its inner space, so " ckj-1234 56 " becomes
        // CKJ-123456; the route ftp is stored as push.
        Assert.Equal(("CKJ-123456", "push", "first_last", false, true), (zk.Serial, zk.Route, zk.Meaning, zk.Trusted, zk.Approved));
        // d2's branch, status, meaning and since come back as main, new, status and empty.
        Assert.Equal(("Store room", "main", "new", "status", ""), (list[1].Name, list[1].Branch, list[1].Status, list[1].Meaning, list[1].Since));
        // Only d3 fails, on its zone with att_err_zone; a device with nothing but a name fails
        // with att_err_brand.
        Assert.Equal(("", "", "att_err_zone"), (zk.Check(), list[1].Check(), list[2].Check()));
        Assert.Equal("att_err_brand", new AttDevice { Name = "Back" }.Check());
        // Lines writes the list back as text, and the split lines must parse to the same first
        // device, compared as written JSON.
        Assert.Equal(JsonText.Write(zk.ToJson()), JsonText.Write(AttDevice.ParseLines(AttDevice.Lines(list).Split('\n'))[0].ToJson()));

        // Every value except att_on is out of range or malformed.
        var kv = new Dictionary<string, string> { { "att_on", "1" }, { "att_photos", "yes" }, { "att_dedupe_sec", "900" },
            { "att_photo_days", "0" }, { "att_day_start", "-5" }, { "att_future_min", "abc" }, { "att_offline_min", "2" } };
        var map = AttSettings.From(kv).ToMap();
        // Read through AllKeys, the keys run att_on, att_dedupe_sec, att_photos, att_photo_days,
        // att_day_start, att_future_min, att_offline_min. So 900 clamps to 600, yes becomes 0, 0
        // rises to 1, -5 rises to 0, abc falls back to 15 and 2 rises to 5.
        Assert.Equal("1 600 0 1 0 15 5", string.Join(" ", AttKeys.AllKeys.Select(k => map[k])));
        // Invalid checks the raw values and names the accepted range for each one; att_on's 1
        // passes, so its entry is null.
        Assert.Equal(new string[] { null, "seconds from 0 to 600", "0 or 1", "days from 1 to 365", "minutes from 0 to 720", "minutes from 0 to 1440", "minutes from 5 to 1440" },
            AttKeys.AllKeys.Select(k => AttKeys.Invalid(k, kv[k])));
        // Every value From produced must pass the same check, so loading and the form agree on
        // ranges.
        Assert.All(map, p => Assert.Null(AttKeys.Invalid(p.Key, p.Value)));
        // A key outside the known list is refused outright.
        Assert.Equal("unknown key", AttKeys.Invalid("att_bogus", "1"));
    }

    /// The till's own HTTP transport, keeping what went to and came back from the bridge path.
    sealed class BridgeWire : ICloudTransport
    {
        /// <summary>
        /// Every request goes on to the real HTTP transport; the wrapper only watches it.
        /// </summary>
        readonly ICloudTransport _http = new HttpCloudTransport();
        public readonly List<string> Bodies = new List<string>(), Answers = new List<string>();
        /// <summary>
        /// Count and the list writes share one lock on Answers, because posts arrive while the
        /// engine runs and the test is polling Count.
        /// </summary>
        public int Count { get { lock (Answers) return Answers.Count; } }

        public CloudResponse Send(string apiBase, CloudRequest r)
        {
            var a = _http.Send(apiBase, r);
            // Only successful posts to the bridge path are kept, so Bodies[i] and Answers[i]
            // always come from the same exchange.
            if (r.Path == TillEngine.BridgePath && a.Status == 200)
                lock (Answers) { Bodies.Add(Encoding.UTF8.GetString(r.Body)); Answers.Add(a.Body); }
            return a;
        }
    }

}
