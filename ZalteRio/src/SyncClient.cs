/*
 * Keeps this till's products and its own sales in step with a cloud sync group, storing all
 * bookkeeping as small text files through ISyncFiles. Start and Join bind the till to a group by
 * filling the key=value State and the signing secret. Run then drives each pass: MasterFirst or
 * MemberFirst on the first sync, and otherwise Build queues local changes into the outbox, Push
 * sends them and applies the acks, and Pull fetches and applies group entries after the cursor.
 * The gid map, outbox, sent keys, own stock moves and history keys are loaded lazily into cached
 * fields, and Reset clears them. In Build, Pull, Push and the restore path, network work runs
 * before Store.Locked is taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace ZalteRio
{
	public sealed class SyncClient
	{
		/// <summary>
		/// Header names the signed request carries; Send renames the X-Till-* headers from
		/// TillSigning onto these.
		/// </summary>
		public const string HeaderMember = "X-Sync-Member";
		public const string HeaderTs = "X-Sync-Ts";
		public const string HeaderNonce = "X-Sync-Nonce";
		public const string HeaderSig = "X-Sync-Sig";
		public const string HeaderLicence = "X-Sync-Licence";
		/// <summary>
		/// Numbers and times in State and the TSV files are written and parsed with the invariant
		/// culture, so the files read the same on any locale.
		/// </summary>
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		public readonly ICloudTransport Transport;
		public readonly ISyncStore Store;
		public readonly ISyncFiles Files;
		public string ApiBase;
		/// <summary>
		/// Called from Progress; exceptions it throws are swallowed there.
		/// </summary>
		public Action<SyncProgress> OnProgress;
		/// <summary>Rows the last pass actually moved.</summary>
		public int LastMoved;
		/// <summary>
		/// Gid to Entry; _byLocal is the reverse index (local id to gid). The Map getter builds
		/// both together, and Put keeps them one-to-one.
		/// </summary>
		private Dictionary<string, Entry> _map;
		private Dictionary<string, string> _byLocal;
		/// <summary>
		/// Send report keyed by note name: count, example, last UTC time. It is cached here and
		/// written by SaveReport only when _reportDirty is set.
		/// </summary>
		private Dictionary<string, string[]> _report;
		private bool _reportDirty;
		/// <summary>
		/// Used both as a State key holding the restore stamp and as a value of the "paused" key.
		/// </summary>
		public const string PausedRestored = "restored";
		private List<Dictionary<string, object>> _outbox;
		private HashSet<string> _sent;
		/// <summary>
		/// Highest "through" seen on stock entries in the page being pulled; Pull prunes own.tsv up
		/// to it and resets it to 0.
		/// </summary>
		private long _maxThrough;
		/// <summary>
		/// Parallel lists loaded from own.tsv: _ownSeq[i] is {group seq, qty} and _ownGid[i] is the
		/// gid for the same row.
		/// </summary>
		private List<long[]> _ownSeq;
		private List<string> _ownGid;
		private HashSet<string> _historyKeys;
		/// <summary>
		/// Hex signing secret set by Start and Join. It is a plain field, not part of State, so
		/// SaveState does not write it.
		/// </summary>
		public string Secret = "";
		public string RequestCode = "";
		public string LicenceKey = "";
		public string MyName = BrandPack.Name;
		public int TimeoutMs = 20000;
		/// <summary>
		/// Every persisted setting is a string here; the typed properties below parse on each read.
		/// </summary>
		public readonly Dictionary<string, string> State = new Dictionary<string, string>(StringComparer.Ordinal);
		public string LastError = "";

		public SyncClient(ICloudTransport transport, ISyncStore store, ISyncFiles files, string apiBase)
		{
			Transport = transport;
			Store = store;
			Files = files;
			ApiBase = apiBase;
			// State is loaded at construction so Group, Member, Cursor and the other properties
			// reflect the saved binding at once.
			LoadState();
		}

		public string Group { get { return Get("group"); } }
		public string Member { get { return Get("member"); } }
		/// <summary>
		/// Both the group id and the member id must be non-empty; Run does nothing otherwise.
		/// </summary>
		public bool InGroup { get { return Group.Length > 0 && Member.Length > 0; } }
		public bool IsMaster { get { return Get("role") == "master"; } }
		public bool Init { get { return Get("init") == "1"; } }
		/// <summary>
		/// Sequence number Pull asks the server to continue after; 0 when missing or unparseable.
		/// </summary>
		public long Cursor { get { return GetLong("cursor"); } }
		public string Paused { get { return Get("paused"); } }
		public DateTime LastSync
		{
			// Stored as round-trip "o" text; DateTime.MinValue when never synced or unreadable.
			get { DateTime t; return DateTime.TryParse(Get("last_sync"), Inv, DateTimeStyles.RoundtripKind, out t) ? t : DateTime.MinValue; }
		}
		/// <summary>The name the master gave the group, shown to members.</summary>
		public string GroupName { get { return Get("name"); } }

		public string Get(string k)
		{
			string v;
			// A missing key reads as "", so callers test Length rather than null.
			return State.TryGetValue(k, out v) ? v : "";
		}
		public long GetLong(string k)
		{
			long v;
			// Unparseable or missing values read as 0.
			return long.TryParse(Get(k), NumberStyles.Integer, Inv, out v) ? v : 0;
		}
		/// <summary>
		/// Null is stored as "" so Get never returns null.
		/// </summary>
		public void Set(string k, string v) { State[k] = v ?? ""; }
		public void Set(string k, long v) { State[k] = v.ToString(Inv); }

		/// <summary>
		/// Each line is key=value, split at the first '=', so values may contain '='. Lines with no
		/// '=' or starting with '=' are skipped, and a later duplicate key wins.
		/// </summary>
		private void LoadState()
		{
			State.Clear();
			var text = Files.Read("state.txt");
			if (text == null) return;
			foreach (var line in text.Replace("\r", "").Split('\n'))
			{
				var cut = line.IndexOf('=');
				if (cut > 0) State[line.Substring(0, cut)] = line.Substring(cut + 1);
			}
		}
		public void SaveState()
		{
			var b = new StringBuilder();
			var keys = new List<string>(State.Keys);
			keys.Sort(StringComparer.Ordinal);
			// Keys are sorted ordinally so the file is stable. CR and LF in values become spaces,
			// since a newline would split the value into a new line on reload.
			foreach (var k in keys) b.Append(k).Append('=').Append((State[k] ?? "").Replace("\r", " ").Replace("\n", " ")).Append('\n');
			Files.Write("state.txt", b.ToString());
		}

		public Dictionary<string, Entry> Map
		{
			get
			{
				// Loaded once from map.tsv (gid, local, picture file, JSON fields). Lines with
				// fewer than four fields or an empty gid are dropped, and a later line for the
				// same gid replaces an earlier one.
				if (_map != null) return _map;
				_map = new Dictionary<string, Entry>(StringComparer.Ordinal);
				_byLocal = new Dictionary<string, string>(StringComparer.Ordinal);
				var text = Files.Read("map.tsv");
				if (text != null) foreach (var line in text.Replace("\r", "").Split('\n'))
				{
					var f = line.Split('\t');
					if (f.Length >= 4 && f[0].Length > 0)
					{
						var e = new Entry { Gid = f[0], Local = f[1], PicFile = f[2], F = SyncFields.FromJson(JsonText.Parse(f[3])) };
						_map[e.Gid] = e;
						// Entries with no local product are kept by gid but not indexed by local
						// id.
						if (e.Local.Length > 0) _byLocal[e.Local] = e.Gid;
					}
				}
				return _map;
			}
		}
		/// <summary>
		/// Reading Map first guarantees _byLocal is loaded. A gid is returned only when the reverse
		/// index and the map agree.
		/// </summary>
		public string GidOf(string local) { Entry e; return Map != null && local != null && _byLocal.TryGetValue(local, out var g) && _map.TryGetValue(g, out e) ? g : null; }
		/// <summary>
		/// Null when the gid is unknown or its entry is not bound to a local product.
		/// </summary>
		public string LocalOf(string gid) { Entry e; return gid != null && Map.TryGetValue(gid, out e) && e.Local.Length > 0 ? e.Local : null; }
		/// <summary>
		/// Keeps gid and local one-to-one. Example: local "P7" is mapped to gid "A", and
		/// Put(Entry{Gid="B", Local="P7"}) removes "A" from the map, then points "P7" at "B". A gid
		/// moving to a new local also drops its old local's index.
		/// </summary>
		private void Put(Entry e)
		{
			if (Map.TryGetValue(e.Gid, out var old) && old.Local.Length > 0 && old.Local != e.Local) _byLocal.Remove(old.Local);
			if (e.Local.Length > 0 && _byLocal.TryGetValue(e.Local, out var clash) && clash != e.Gid) _map.Remove(clash);
			_map[e.Gid] = e;
			if (e.Local.Length > 0) _byLocal[e.Local] = e.Gid;
		}
		private void SaveMap()
		{
			var b = new StringBuilder();
			// Text columns go through Tsv.Clean so tabs and newlines cannot break the row; the
			// fields column is JSON.
			foreach (var e in Map.Values) b.Append(Tsv.Clean(e.Gid)).Append('\t').Append(Tsv.Clean(e.Local)).Append('\t').Append(Tsv.Clean(e.PicFile)).Append('\t').Append(JsonText.Write(SyncFields.ToJson(e.F))).Append('\n');
			Files.Write("map.tsv", b.ToString());
		}

		public Dictionary<string, string[]> Report
		{
			get
			{
				if (_report != null) return _report;
				_report = new Dictionary<string, string[]>(StringComparer.Ordinal);
				var text = Files.Read("report.tsv");
				if (text != null) foreach (var line in text.Replace("\r", "").Split('\n'))
				{
					var f = line.Split('\t');
					// Value is {count, example, time}; lines with fewer than four columns are
					// ignored.
					if (f.Length >= 4) _report[f[0]] = new[] { f[1], f[2], f[3] };
				}
				return _report;
			}
		}
		/// <summary>
		/// Bumps the count for what. A null example keeps the previous one. Example:
		/// Note("skip_picture","Tea") twice gives count "2" with example "Tea".
		/// </summary>
		public void Note(string what, string example)
		{
			string[] cur; var n = Report.TryGetValue(what, out cur) ? long.Parse(cur[0], Inv) : 0;
			_report[what] = new[] { (n + 1).ToString(Inv), Tsv.Clean(example ?? (cur == null ? "" : cur[1])), DateTime.UtcNow.ToString("o", Inv) };
			_reportDirty = true;
		}
		private void SaveReport()
		{
			// Nothing is written unless Note changed something since the last save.
			if (!_reportDirty) return;
			var b = new StringBuilder();
			foreach (var kv in Report) b.Append(kv.Key).Append('\t').Append(kv.Value[0]).Append('\t').Append(kv.Value[1]).Append('\t').Append(kv.Value[2]).Append('\n');
			Files.Write("report.tsv", b.ToString());
			_reportDirty = false;
		}
		/// <summary>Clear the send report and the conflict list.</summary>
		public void ClearReport()
		{
			_report = new Dictionary<string, string[]>(StringComparer.Ordinal);
			Files.Write("report.tsv", "");
			Files.Write("conflicts.tsv", "");
			_reportDirty = false;
		}
		/// <summary>
		/// Rows with at least five columns: UTC time, product name, field, this till's value, the
		/// group's value.
		/// </summary>
		public List<string[]> Conflicts()
		{
			var list = new List<string[]>();
			var text = Files.Read("conflicts.tsv");
			if (text != null) foreach (var line in text.Replace("\r", "").Split('\n')) { var f = line.Split('\t'); if (f.Length >= 5) list.Add(f); }
			return list;
		}
		/// <summary>
		/// Read-modify-write of conflicts.tsv, keeping only the newest 200 rows. Example: 201 rows
		/// after the add means RemoveRange(0, 1) drops the oldest.
		/// </summary>
		private void Conflict(string name, string field, string mine, string theirs)
		{
			var list = Conflicts();
			list.Add(new[] { DateTime.UtcNow.ToString("o", Inv), Tsv.Clean(name), field, Tsv.Clean(mine), Tsv.Clean(theirs) });
			if (list.Count > 200) list.RemoveRange(0, list.Count - 200);
			var b = new StringBuilder();
			foreach (var f in list) b.Append(string.Join("\t", f)).Append('\n');
			Files.Write("conflicts.tsv", b.ToString());
			Note("conflict_master_won", name);
		}

		/// <summary>What this desktop may carry.</summary>
		public SyncCaps Caps { get { return SyncCaps.ForDesktop(Store.Allows); } }
		private void Progress(string stage, long done, long total, bool first)
		{
			// The callback runs synchronously; a throwing listener cannot abort a sync pass.
			var p = OnProgress; if (p != null) { try { p(new SyncProgress { Stage = stage, Done = done, Total = total, First = first }); } catch (Exception) { } }
		}

		/// <returns>The response, parsed. Raises CloudException on error.</returns>
		public object Call(string method, string path, object body, bool signed)
		{
			// A signed request refused for clock skew is re-signed and sent once more when
			// ServerClock.Learn returns true after reading the response headers.
			var r = Send(method, path, body, signed);
			if (signed && ServerClock.IsSkewRefusal(r) && ServerClock.Learn(r.Headers, Host.Clock.UtcNow)) r = Send(method, path, body, signed);
			// Any 2xx with an empty body returns null; other bodies are parsed as JSON. Every
			// non-2xx status becomes a CloudException.
			if (r.Status >= 200 && r.Status < 300) return r.Body.Length == 0 ? null : JsonText.Parse(r.Body);
			throw CloudException.From(r);
		}
		private CloudResponse Send(string method, string path, object body, bool signed)
		{
			var req = new CloudRequest { Method = method, Path = path, TimeoutMs = TimeoutMs };
			// Null becomes an empty body, a byte[] is sent as is, a string is UTF-8 encoded, and
			// any other object is JSON-written. The signature below is computed over these exact
			// bytes.
			req.Body = body == null ? new byte[0] : body is byte[] ? (byte[])body : Encoding.UTF8.GetBytes(body is string ? (string)body : JsonText.Write(body));
			if (body is byte[]) req.Headers["Content-Type"] = "application/octet-stream";
			if (signed)
			{
				// Signs with a key derived from the hex Secret, this member id, method, path,
				// body, the server-adjusted unix time and a fresh nonce.
				var h = TillSigning.SignHeaders(TillSigning.SigningKey(TillSigning.FromHex(Secret)), Member, method, path, req.Body, ServerClock.UnixNow(Host.Clock.UtcNow), CloudClient.NewNonce());
				foreach (var kv in h) req.Headers[kv.Key == "X-Till-Id" ? HeaderMember : kv.Key == "X-Till-Ts" ? HeaderTs : kv.Key == "X-Till-Nonce" ? HeaderNonce : kv.Key == "X-Till-Sig" ? HeaderSig : kv.Key] = kv.Value;
				// Members that have a request code also send "code|licence key".
				if (!IsMaster && RequestCode.Length > 0) req.Headers[HeaderLicence] = RequestCode + "|" + LicenceKey;
			}
			req.Headers["X-SolsaTec-Client"] = "6.2.0";
			CloudResponse resp;
			// Transport failures are rethrown as CloudException so every caller catches one type.
			try { resp = Transport.Send(ApiBase, req); }
			catch (CloudTransportException e) { throw new CloudException(e); }
			// Clock offset is learned from every response except skew refusals, which Call handles
			// itself.
			if (!ServerClock.IsSkewRefusal(resp)) ServerClock.Learn(resp.Headers, Host.Clock.UtcNow);
			return resp;
		}

		/// <summary>
		/// Id, barcode and name for each product, sent with Preview so the server can match
		/// catalogues.
		/// </summary>
		private static List<object> Items(IEnumerable<Product> products)
		{
			var list = new List<object>();
			foreach (var p in products) list.Add(JsonText.Obj().Set("id", p.Id).Set("barcode", p.Barcode ?? "").Set("name", p.Name ?? ""));
			return list;
		}

		// ====================================================================
		// PAIRING
		// ====================================================================

		/// <summary>Create a group as master.</summary>
		public object Start(string name, string tier)
		{
			// Unsigned because no secret exists yet. Reset runs only after the call succeeds, so a
			// failed start leaves any old binding in place.
			var r = Call("POST", "/v1/sync/d/start", JsonText.Obj().Set("name", name ?? "").Set("request_code", RequestCode).Set("tier", tier ?? ""), false);
			Reset();
			Secret = JsonText.Str(r, "secret");
			Set("group", JsonText.Str(r, "group")); Set("member", JsonText.Str(r, "member"));
			Set("role", "master"); Set("name", name ?? "");
			// A zero cursor and init "0" make the next Run take the MasterFirst path.
			Set("cursor", 0); Set("out_n", 0); Set("init", "0");
			Set("joined", DateTime.UtcNow.ToString("o", Inv));
			SaveState();
			return r;
		}

		/// <summary>Make a fresh join code (master only).</summary>
		public object NewCode()
		{
			return Call("POST", "/v1/sync/d/code", "{}", true);
		}

		/// <summary>See what a join would do before committing.</summary>
		public object Preview(string code)
		{
			return Call("POST", "/v1/sync/d/preview", JsonText.Obj().Set("code", code ?? "").Set("request_code", RequestCode).Set("key", LicenceKey).Set("products", Items(Store.Products)), false);
		}

		/// <summary>Join a group as a member: save the binding and forget the
		/// old group's bookkeeping.</summary>
		public object Join(string code, string name)
		{
			// Unsigned like Start. The response carries the secret, group, member id, master name,
			// snapshot sequence and tier.
			var r = Call("POST", "/v1/sync/d/join", JsonText.Obj().Set("code", code ?? "").Set("confirm", true).Set("name", name ?? "").Set("request_code", RequestCode).Set("key", LicenceKey), false);
			Reset();
			Secret = JsonText.Str(r, "secret");
			Set("group", JsonText.Str(r, "group")); Set("member", JsonText.Str(r, "member"));
			Set("role", "member"); Set("name", JsonText.Str(r, "master"));
			// The snapshot is later passed to Pull by MemberFirst, so product entries already
			// covered by the catalogue download are skipped.
			Set("snapshot", JsonText.Long(r, "snapshot")); Set("cursor", 0); Set("out_n", 0); Set("init", "0");
			Set("tier", JsonText.Str(r, "tier")); Set("joined", DateTime.UtcNow.ToString("o", Inv));
			SaveState();
			return r;
		}

		/// <summary>The group's status as the server sees it.</summary>
		public object Status()
		{
			return Call("GET", "/v1/sync/d/status", null, true);
		}

		/// <summary>Remove THIS till from the group (signed). Network failures
		/// surface to the caller; any other cloud refusal still removes the
		/// local binding.</summary>
		public void Leave()
		{
			// A network failure propagates and keeps the binding; any other cloud refusal falls
			// through to Reset.
			try { Call("POST", "/v1/sync/d/leave", "{}", true); }
			catch (CloudException e) { if (e.Network) throw; }
			Reset();
		}
		/// <summary>Remove another member.</summary>
		public void RemoveMember(string id)
		{
			Call("POST", "/v1/sync/d/members/" + Uri.EscapeDataString(id) + "/remove", "{}", true);
		}
		/// <summary>Drop everything this group left here.</summary>
		public void Reset()
		{
			// Files are emptied, not deleted. report.tsv, conflicts.tsv and the history folder are
			// left as they are.
			State.Clear(); Secret = "";
			Files.Write("state.txt", "");
			Files.Write("map.tsv", "");
			Files.Write("outbox.jsonl", "");
			Files.Write("own.tsv", "");
			Files.Write("sent.txt", "");
			_map = null; _byLocal = null; _outbox = null; _sent = null;
			_ownSeq = null; _ownGid = null; _maxThrough = 0;
		}

		// ====================================================================
		// THE PASS
		// ====================================================================

		/// <returns>True when the pass actually ran.</returns>
		public bool Run()
		{
			// Outside a group nothing runs and nothing is saved.
			if (!InGroup) return false;
			LastMoved = 0;
			// A pending restore blocks every pass with no network call until KeepRestored or
			// TakeGroupAfterRestore clears it.
			if (Restored) { Set("paused", PausedRestored); Set("last_error", PausedRestored); LastError = L.T("ds_restored_wait"); SaveState(); return false; }
			// Whatever happens, the finally block saves the report, and saves State while still in
			// a group or just removed.
			try
			{
				Set("paused", "");
				if (!Init) { if (IsMaster) MasterFirst(); else MemberFirst(); }
				else
				{
					// On the master the second Build and Push queue stock changes that members'
					// sales caused during Pull, so the group sees them in this same pass.
					Build(); Push();
					Pull(0);
					if (IsMaster && Paused.Length == 0) { Build(); Push(); }
				}
				// A pause the group reported during this pass stands: the pass did not sync.
				if (Paused.Length > 0) return false;
				Set("last_sync", DateTime.UtcNow.ToString("o", Inv));
				Set("last_error", ""); LastError = "";
				return true;
			}
			catch (CloudException e)
			{
				LastError = e.Text;
				Set("last_error", e.Code);
				// Reset wipes State, so "removed" is set afterwards; the finally block saves State
				// because of that key.
				if (e.Code == "sync_removed") { Reset(); Set("removed", "1"); }
				else if (e.Code == "sync_paused") Set("paused", e.DetailStr("why").Length > 0 ? e.DetailStr("why") : "not_licensed");
				return false;
			}
			finally { SaveReport(); if (InGroup || Get("removed") == "1") SaveState(); }
		}

		// ====================================================================
		// RESTORE
		// ====================================================================

		public bool Restored { get { return Get(PausedRestored).Length > 0; } }

		/// <summary>Pause this till's side of the group until the operator decides
		/// what a restore means for it. Inert outside a group.</summary>
		public void MarkRestored(string what)
		{
			if (!InGroup) return;
			// Stored as a UTC stamp plus the note, with newlines flattened so State stays one line
			// per key.
			Set(PausedRestored, DateTime.UtcNow.ToString("o", Inv) + (string.IsNullOrEmpty(what) ? "" : " " + what.Replace('\n', ' ')));
			Set("paused", PausedRestored);
			SaveState();
		}
		/// <summary>The operator chose KEEP: stop treating the restore as pending.</summary>
		public void KeepRestored()
		{
			// Removing the key makes Restored false, so the next Run syncs normally.
			State.Remove(PausedRestored);
			Set("paused", ""); Set("last_error", ""); SaveState();
		}
		/// <summary>
		/// TAKE THE GROUP: for products this desktop already holds, the group value
		/// wins on every synced field; a missing product is fetched and recreated.
		/// </summary>
		/// <returns>The number of products written.</returns>
		public int TakeGroupAfterRestore()
		{
			// Outside a group nothing is written and 0 is returned.
			if (!InGroup) return 0;
			var fetched = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
			var known = new List<Entry>(Map.Values);
			var have = new HashSet<string>(StringComparer.Ordinal);
			Store.Locked(() => { foreach (var p in Store.Products) have.Add(p.Id); });
			// Full group records are fetched only for entries with no live local product.
			// Non-network failures leave that entry unfetched, so it is skipped below.
			foreach (var e in known) if (e.Local.Length <= 0 || !have.Contains(e.Local)) try { fetched[e.Gid] = SyncFields.FromJson(JsonText.Get(Call("GET", "/v1/sync/d/product/" + Uri.EscapeDataString(e.Gid), null, true), "f")); } catch (CloudException x) { if (x.Network) throw; }
			var written = 0;
			var caps = Caps;
			Store.Locked(() =>
			{
				var come = new List<Entry>(Map.Values);
				// Entries without a parent sort first (false before true), so a parent product
				// exists before its variants look it up with LocalOf.
				come.Sort((a, b) => (a.F.ContainsKey("parent") && a.F["parent"].Length > 0).CompareTo(b.F.ContainsKey("parent") && b.F["parent"].Length > 0));
				foreach (var e in come)
				{
					var p = Find(e.Local);
					Dictionary<string, string> f = null;
					if (p == null)
					{
						// A missing product is recreated only when its group record was fetched.
						if (!fetched.TryGetValue(e.Gid, out f)) continue;
						// Reuses the old local id when known, otherwise the gid, as the new
						// product's id.
						p = Store.AddProduct(e.Local.Length > 0 ? e.Local : e.Gid, f.ContainsKey("cat") ? f["cat"] : "");
						e.Local = p.Id;
						Put(e);
					}
					else f = new Dictionary<string, string>(e.F, StringComparer.Ordinal);
					string parent = null;
					// A parent gid becomes its local id, or "" when unmapped; parent stays null
					// when the fields carry no parent.
					if (f.TryGetValue("parent", out var par)) parent = par.Length > 0 ? LocalOf(par) ?? "" : "";
					var values = new Dictionary<string, string>(f, StringComparer.Ordinal);
					// Stock is set separately below, and pictures are left untouched on restore.
					values.Remove("stock");
					values.Remove("pic");
					SyncFields.ApplyTo(p, values, parent);
					if (caps.Stock && f.ContainsKey("stock") && SyncFields.ToQty(f["stock"]) != p.Stock) Store.SetStock(p, SyncFields.ToQty(f["stock"]), "sync: the group's after a restore");
					// Refreshing the synced values from the product means the next Build finds no
					// difference to send back.
					foreach (var kv in SyncFields.Of(p, p.IsVariant ? GidOf(p.Parent) ?? p.Parent : "", e.F.ContainsKey("pic") ? e.F["pic"] : "", caps)) e.F[kv.Key] = kv.Value;
					// Keeps the group's stock as the last synced count, not the local one.
					if (f.ContainsKey("stock")) e.F["stock"] = f["stock"];
					e.PicFile = (p.Image ?? "").Trim();
					written++;
				}
				Store.SaveProducts();
			});
			State.Remove(PausedRestored);
			Set("paused", ""); Set("last_error", "");
			Note("restore_took_group", written.ToString(Inv));
			// The map, State and report are all saved after the product store, and the restore
			// flag is already cleared.
			SaveMap(); SaveState(); SaveReport();
			return written;
		}

		// ====================================================================
		// THE OUTBOX
		// ====================================================================

		/// <summary>Queued changes, one JSON object per line, oldest first. One
		/// unparseable line never costs the rest.</summary>
		public List<Dictionary<string, object>> Outbox
		{
			get
			{
				// Loaded once. Blank lines and lines that do not parse to a JSON object are left
				// out.
				if (_outbox != null) return _outbox;
				_outbox = new List<Dictionary<string, object>>();
				var text = Files.Read("outbox.jsonl");
				if (text != null) foreach (var line in text.Replace("\r", "").Split('\n'))
					if (line.Trim().Length > 0 && JsonText.Parse(line) is Dictionary<string, object> o) _outbox.Add(o);
				return _outbox;
			}
		}
		private void SaveOutbox()
		{
			// Always rewrites the whole file from the in-memory list.
			var b = new StringBuilder(); foreach (var o in Outbox) b.Append(JsonText.Write(o)).Append('\n');
			Files.Write("outbox.jsonl", b.ToString());
		}
		/// <summary>Queue one change for the group under the next local id.</summary>
		private void Queue(JsonObj change)
		{
			// out_n in State is a running local id; callers persist it with SaveState.
			var n = GetLong("out_n") + 1; Set("out_n", n);
			change.Set("id", n);
			Outbox.Add(change);
		}

		private HashSet<string> Sent
		{
			get
			{
				// Keys of own sales already queued, loaded once from sent.txt.
				if (_sent != null) return _sent;
				_sent = new HashSet<string>(StringComparer.Ordinal);
				var text = Files.Read("sent.txt");
				if (text != null) foreach (var line in text.Replace("\r", "").Split('\n')) if (line.Length > 0) _sent.Add(line);
				return _sent;
			}
		}
		/// <summary>
		/// Date, receipt number and kind; the leading date text is what SaveSent compares.
		/// </summary>
		private static string SentKey(Sale s) { return Fmt.Date(s.Time) + "|" + s.ReceiptNo.ToString(Inv) + "|" + s.Kind; }
		/// <summary>Keep only the last 40 days of sent keys.</summary>
		private void SaveSent()
		{
			// A key is kept when its first ten characters sort ordinally at or after Fmt.Date of
			// today minus 40 days.
			var cut = Fmt.Date(Host.Clock.Today.AddDays(-40));
			var b = new StringBuilder();
			foreach (var k in Sent) if (string.CompareOrdinal(k.Substring(0, Math.Min(10, k.Length)), cut) >= 0) b.Append(k).Append('\n');
			Files.Write("sent.txt", b.ToString());
		}

		/// <summary>The picture, (re)uploaded only when THIS install's file is new.</summary>
		private string PicOf(Product p, Entry e, SyncCaps caps)
		{
			// Null means leave the group's picture alone, "" means no picture, and anything else
			// is the group's picture id.
			if (!caps.Pictures) return null;   // not this desktop's to send: leave the group's
			var name = (p.Image ?? "").Trim();
			if (name.Length == 0) return "";
			// An unchanged file reuses the picture id sent before, so it is not uploaded again.
			if (e != null && e.PicFile == name) return e.F.ContainsKey("pic") ? e.F["pic"] : "";
			var bytes = Store.ReadPicture(name);
			if (bytes == null || bytes.Length == 0) return "";
			try { return JsonText.Str(Call("PUT", "/v1/sync/d/pic", bytes, true), "pic"); }
			catch (CloudException x) { if (x.Network) throw; Note("skip_picture", p.Name); return ""; }
		}

		/// <summary>Queue every product change since the last send, then this
		/// till's own history.</summary>
		/// <returns>The number of changes queued.</returns>
		public int Build()
		{
			// Queues creates, field diffs, master stock counts and deactivations, then own
			// history. It returns how many changes were queued.
			var caps = Caps;
			var n = 0; var cursor = Cursor;
			var known = new HashSet<string>(Map.Keys, StringComparer.Ordinal);
			var pics = new Dictionary<string, string>(StringComparer.Ordinal);
			var snapshot = new List<Product>();
			// The product list is copied under the lock, but pictures are uploaded outside it
			// because PicOf may call the server.
			Store.Locked(() => { snapshot = new List<Product>(Store.Products); });
			foreach (var p in snapshot) { var g = GidOf(p.Id); var e = g == null ? null : Map[g]; var pic = PicOf(p, e, caps); if (pic != null) pics[p.Id] = pic; }
			Store.Locked(() =>
			{
				var all = new List<Product>(Store.Products);
				// Non-variants first, so a parent created in this loop already has a gid when its
				// variants call GidOf(p.Parent).
				all.Sort((a, b) => a.IsVariant.CompareTo(b.IsVariant));
				var have = new HashSet<string>(StringComparer.Ordinal);
				foreach (var p in all)
				{
					if (p.IsVariant && !caps.Variants) continue;   // not this desktop's to carry
					var gid = GidOf(p.Id);
					var e = gid == null ? null : Map[gid];
					// Falls back to the local parent id when the parent has no gid yet.
					var parentGid = p.IsVariant ? GidOf(p.Parent) ?? p.Parent : "";
					// Products PicOf skipped keep the picture id last synced.
					string pic; if (!pics.TryGetValue(p.Id, out pic)) pic = e != null && e.F.ContainsKey("pic") ? e.F["pic"] : "";
					var fields = SyncFields.Of(p, parentGid, pic, caps);
					if (!caps.Pictures) fields.Remove("pic");
					// A new product uses its local id as gid until a "mapped" ack replaces it with
					// the group's.
					if (gid == null)
					{
						// A new item: its stock rides with the create.
						var mine = new Dictionary<string, string>(fields, StringComparer.Ordinal);
						if (caps.Stock) mine["stock"] = SyncFields.Qty(p.Stock);
						Queue(JsonText.Obj()
							.Set("k", "product").Set("gid", p.Id).Set("f", SyncFields.ToJson(mine))
							.Set("new", true).Set("base", cursor).Set("name", p.Name ?? ""));
						var ne = new Entry { Gid = p.Id, Local = p.Id, PicFile = (p.Image ?? "").Trim(), F = mine };
						Put(ne);
						have.Add(p.Id); n++;
						continue;
					}
					have.Add(gid);
					// Only changed fields are sent. Copying the fields into e.F means the same
					// change is not queued again.
					var d = SyncFields.Diff(fields, e.F);
					if (d.Count > 0)
					{
						Queue(JsonText.Obj().Set("k", "product").Set("gid", gid).Set("f", SyncFields.ToJson(d))
							.Set("base", cursor).Set("name", p.Name ?? ""));
						foreach (var kv in fields) e.F[kv.Key] = kv.Value;
						n++;
					}
					e.PicFile = (p.Image ?? "").Trim();
					if (IsMaster && caps.Stock)   // a member's count is carried on its sales, never here
					{
						// The count is sent with the cursor as "through", the group sequence it
						// was measured against.
						var stock = SyncFields.Qty(p.Stock);
						string prev; e.F.TryGetValue("stock", out prev);
						if (prev != stock)
						{
							Queue(JsonText.Obj().Set("k", "stock").Set("gid", gid).Set("stock", SyncFields.ToLong(stock)).Set("through", cursor));
							e.F["stock"] = stock; n++;
						}
					}
				}
				// Mapped products no longer in the store are deactivated once; an entry already at
				// active "0" is not queued again.
				foreach (var e in new List<Entry>(Map.Values))
				{
					if (have.Contains(e.Gid) || e.Local.Length == 0) continue;
					var gone = true; foreach (var x in Store.Products) if (x.Id == e.Local) { gone = false; break; }
					if (!gone) continue;
					string active; e.F.TryGetValue("active", out active);
					if (active == "0") continue;
					Queue(JsonText.Obj().Set("k", "product").Set("gid", e.Gid).Set("f", JsonText.Obj().Set("active", "0"))
						.Set("base", cursor).Set("name", e.F.ContainsKey("name") ? e.F["name"] : ""));
					e.F["active"] = "0"; n++;
				}
			});
			// known is the set of gids mapped before this Build, so products created just now are
			// not in it.
			n += BuildHistory(false, known);
			// All queues and bookkeeping are written before any network send.
			SaveState(); SaveOutbox(); SaveMap(); SaveSent();
			return n;
		}

		/// <summary>Queue this till's own sales, returns and voids not yet sent.</summary>
		private int BuildHistory(bool all, HashSet<string> known = null)
		{
			var today = Host.Clock.Today;
			// A normal pass starts from yesterday, or from scanned_to when that is older, so a gap
			// between passes is covered. A full scan goes back 13 months.
			var from = all ? today.AddMonths(-13) : today.AddDays(-1);
			DateTime scanned;
			if (!all && DateTime.TryParseExact(Get("scanned_to"), "yyyy-MM-dd", Inv, DateTimeStyles.None, out scanned) && scanned < from) from = scanned;
			var owner = Member; var src = string.IsNullOrWhiteSpace(MyName) ? BrandPack.Name : MyName.Trim();
			var n = 0;
			foreach (var s in Store.OwnSales(from, today))
			{
				// Only sales, returns and voids with a positive receipt number are sent.
				if (s.Kind != "SALE" && s.Kind != "RETURN" && s.Kind != "VOID") continue;
				if (s.ReceiptNo <= 0) continue;
				var key = SentKey(s);
				// A key already in Sent means the sale was queued before.
				if (!Sent.Add(key)) continue;
				// Local product ids are turned into gids where mapped.
				var h = SyncHistory.Of(s, owner, src, l => GidOf(l) ?? l, l => all || known == null || !known.Contains(GidOf(l) ?? l));
				Queue(JsonText.Obj().Set("k", "history").Set("h", h));
				n++;
			}
			// Kept in State and saved by the caller.
			Set("scanned_to", Fmt.Date(today));
			return n;
		}

		/// <summary>Send the outbox in batches of up to 200 changes.</summary>
		public int Push()
		{
			var sent = 0;
			while (Outbox.Count > 0)
			{
				// Sends in batches of up to 200. Example: 450 queued changes go as 200, 200 and
				// 50.
				var batch = Outbox.GetRange(0, Math.Min(200, Outbox.Count));
				var changes = new List<object>(batch);
				var r = Call("POST", "/v1/sync/d/push", JsonText.Obj().Set("changes", changes), true);
				var acks = JsonText.Arr(r, "acks");
				Store.Locked(() =>
				{
					// Acks pair with changes by position; changes beyond the ack list are still
					// removed.
					for (int i = 0; i < batch.Count && i < acks.Count; i++) Acked(batch[i], acks[i]);
					Store.SaveProducts();
				});
				// The outbox file is rewritten only after the acks are applied. A failure before
				// that leaves the batch on disk for the next Push.
				Outbox.RemoveRange(0, batch.Count);
				sent += batch.Count;
				SaveOutbox(); SaveMap(); SaveState();
				Progress("push", sent, sent + Outbox.Count, false);
			}
			LastMoved += sent;
			return sent;
		}

		private void Acked(Dictionary<string, object> change, object ack)
		{
			// History acks record stock moves, product acks may re-key, reject or skip, and other
			// kinds are ignored.
			var kind = JsonText.Str(change, "k");
			var status = JsonText.Str(ack, "status");
			var gid = JsonText.Str(change, "gid");
			if (kind == "history")
			{
				if (status == "ok")
				{
					// Remember what our own sale did to stock, by the group's sequence.
					var seq = JsonText.Long(ack, "seq");
					// own.tsv rows are seq, gid, qty; clearing _ownSeq makes OwnAfter reload them.
					var b = new StringBuilder();
					foreach (var kv in SyncHistory.StockDeltas(JsonText.Get(change, "h")))
						b.Append(seq.ToString(Inv)).Append('\t').Append(kv.Key).Append('\t').Append(kv.Value.ToString(Inv)).Append('\n');
					if (b.Length > 0) { Files.Append("own.tsv", b.ToString()); _ownSeq = null; }
				}
				return;
			}
			if (kind != "product") return;
			// The group matched this create to an existing product: the entry is moved under the
			// group's gid and takes its current fields.
			if (status == "mapped")
			{
				// The group already had this product: take its gid.
				var newGid = JsonText.Str(ack, "gid");
				Entry old;
				if (!Map.TryGetValue(gid, out old)) return;
				_map.Remove(gid);
				var p = Find(old.Local);
				var e = new Entry { Gid = newGid, Local = old.Local, PicFile = old.PicFile, F = new Dictionary<string, string>(old.F, StringComparer.Ordinal) };
				Put(e);
				if (p != null) ApplyFields(p, e, SyncFields.FromJson(JsonText.Get(ack, "current")), true);
				Note("merged_same_product", JsonText.Str(change, "name"));
				return;
			}
			// Each rejected field becomes a conflict row pairing this till's value with the
			// group's.
			var rejected = JsonText.Obj(ack, "rejected");
			if (rejected != null)
			{
				foreach (var kv in rejected)
				{
					var mine = SyncFields.FromJson(JsonText.Get(change, "f"));
					Conflict(JsonText.Str(change, "name"), kv.Key, mine.ContainsKey(kv.Key) ? mine[kv.Key] : "", Convert.ToString(kv.Value, Inv));
				}
			}
			// A create or change the group skipped for a clashing barcode is only noted.
			if (JsonText.Str(ack, "why") == "duplicate_barcode") Note("skip_duplicate_barcode", JsonText.Str(change, "name"));
		}

		/// <summary>
		/// Linear scan of the store; null or empty ids find nothing.
		/// </summary>
		private Product Find(string id)
		{
			if (string.IsNullOrEmpty(id)) return null;
			foreach (var p in Store.Products) if (p.Id == id) return p;
			return null;
		}

		// ====================================================================
		// PULL
		// ====================================================================

		/// <summary>Fetch and apply the group's changes after the cursor, page by page.
		/// Product entries at or below <paramref name="snapshot"/> are skipped.</summary>
		public int Pull(long snapshot)
		{
			int applied = 0;
			var first = true;
			object r;
			do
			{
				// cycle=1 marks the first page of a pass.
				r = Call("GET", "/v1/sync/d/pull?after=" + Cursor.ToString(Inv) + "&limit=500" + (first ? "&cycle=1" : ""), null, true);
				first = false;
				// A paused group stops the pull without moving the cursor.
				if (JsonText.Str(r, "paused").Length > 0) { Set("paused", JsonText.Str(r, "paused")); return applied; }
				var entries = JsonText.Arr(r, "entries");
				var master = JsonText.Str(r, "master");
				var whole = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
				var pictures = new Dictionary<string, string>(StringComparer.Ordinal);
				// Network work first, outside the store lock.
				foreach (var e in entries)
				{
					// History entries and product entries at or below the snapshot need no fetch.
					if (JsonText.Str(e, "k") != "product" || JsonText.Long(e, "seq") <= snapshot) continue;
					var gid = JsonText.Str(e, "gid");
					// Products with no local binding are fetched whole, once per gid per page.
					if (LocalOf(gid) == null && !whole.ContainsKey(gid))
					{
						try { whole[gid] = SyncFields.FromJson(JsonText.Get(Call("GET", "/v1/sync/d/product/" + Uri.EscapeDataString(gid), null, true), "f")); }
						catch (CloudException x) { if (x.Network) throw; }
					}
					var f = whole.ContainsKey(gid) ? whole[gid] : SyncFields.FromJson(JsonText.Get(e, "f"));
					string pic;
					// Each picture id is downloaded at most once per page, and only when this
					// desktop carries pictures.
					if (f.TryGetValue("pic", out pic) && pic.Length > 0 && Caps.Pictures && !pictures.ContainsKey(pic))
						pictures[pic] = Download(pic, f.ContainsKey("name") ? f["name"] : "");
				}
				var copies = new List<Sale>();
				Store.Locked(() =>
				{
					foreach (var e in entries) applied += ApplyEntry(e, snapshot, master, whole, pictures, copies);
					Store.SaveProducts();
				});
				// Copies of other tills' sales are written after the store lock is released.
				foreach (var s in copies) KeepHistory(s);
				if (_maxThrough > 0) { Prune(_maxThrough); _maxThrough = 0; }
				// The cursor is saved after every page, so a failure mid-pull resumes at the first
				// unfinished page.
				Set("cursor", JsonText.Long(r, "next"));
				SaveMap(); SaveState();
				Progress("history", Cursor, Math.Max(Cursor, JsonText.Long(r, "head")), !Init);
			} while (JsonText.Bool(r, "more"));
			LastMoved += applied;
			return applied;
		}

		private string Download(string pic, string name)
		{
			try
			{
				// The picture comes back base64 under "jpg" and is saved as "sync-" plus up to 16
				// characters of its id.
				var bytes = Convert.FromBase64String(JsonText.Str(Call("GET", "/v1/sync/d/pic/" + Uri.EscapeDataString(pic), null, true), "jpg"));
				return Store.SavePicture(bytes, "sync-" + pic.Substring(0, Math.Min(16, pic.Length)) + ".jpg");
			}
			catch (CloudException x) { if (x.Network) throw; Note("skip_picture_missing", name); return ""; }
			catch (FormatException) { Note("skip_picture_missing", name); return ""; }
		}

		/// <summary>
		/// Returns 1 when the entry changed something here and 0 when it was skipped.
		/// </summary>
		private int ApplyEntry(object e, long snapshot, string master, Dictionary<string, Dictionary<string, string>> whole, Dictionary<string, string> pictures, List<Sale> copies)
		{
			var kind = JsonText.Str(e, "k");
			var seq = JsonText.Long(e, "seq");
			if (kind == "history")
			{
				var raw = JsonText.Get(e, "h");
				// Entries SyncHistory.TooOld rejects are skipped.
				if (SyncHistory.TooOld(raw, DateTime.UtcNow)) return 0;
				var h = raw as Dictionary<string, object>;
				if (h == null) return 0;
				// Notes each reason SyncHistory.Fit gives against this desktop's caps, tagged with
				// source name and receipt number.
				foreach (var why in SyncHistory.Fit(h, Caps)) Note(why, JsonText.Str(raw, "src_name") + " #" + JsonText.Long(raw, "no").ToString(Inv));
				// History keys ensure a sale seen twice is kept and counted once.
				if (!HistoryNew(h)) return 0;
				var sale = SyncHistory.ToSale(h, gid => LocalOf(gid) ?? "");
				sale.Till = "sync:" + JsonText.Str(h, "src_name");
				copies.Add(sale);
				MarkHistory(h);
				// Quantities are thousandths (Money.FromThousandths), and zero moves and untracked
				// products are skipped.
				if (IsMaster)
				{
					// The master's stock follows every member's sales.
					var reason = sale.Kind == "VOID" ? "void" : sale.Kind == "RETURN" ? "return" : "sale";
					var reference = "sync:" + JsonText.Str(h, "src_name") + "#" + sale.ReceiptNo.ToString(Inv);
					foreach (var kv in SyncHistory.StockDeltas(h))
					{
						var p = Find(LocalOf(kv.Key));
						if (p != null && p.Tracked && kv.Value != 0) Store.MoveStock(p, Money.FromThousandths(kv.Value), reason, reference);
					}
				}
				return 1;
			}
			// The snapshot applies to stock and product entries, not to history.
			if (seq <= snapshot) return 0;
			var g = JsonText.Str(e, "gid");
			if (kind == "stock")
			{
				// The master owns the count and ignores stock entries.
				if (IsMaster) return 0;
				var p = Find(LocalOf(g));
				if (p == null) return 0;
				if (!Caps.Stock) { Note("skip_stock", p.Name); return 0; }
				var stock = JsonText.Long(e, "stock");
				var through = JsonText.Long(e, "through");
				// The master's count plus what this till sold that the master has not seen yet.
				var own = OwnAfter(g, through);
				Store.SetStock(p, Money.FromThousandths(stock + own), "sync");
				// The entry exists because Find(LocalOf(g)) found a product.
				Map[g].F["stock"] = stock.ToString(Inv);
				if (through > _maxThrough) _maxThrough = through;
				return 1;
			}
			if (kind != "product") return 0;
			Dictionary<string, string> f;
			Entry entry;
			var created = false;
			// A product is created when its gid is unmapped, unbound or its local product is gone,
			// but only if the whole record was fetched.
			if (!Map.TryGetValue(g, out entry) || entry.Local.Length == 0 || Find(entry.Local) == null)
			{
				if (!whole.TryGetValue(g, out f)) return 0;
				if (f.ContainsKey("parent") && f["parent"].Length > 0 && !Caps.Variants) { Note("skip_variants", f.ContainsKey("name") ? f["name"] : ""); return 0; }
				var added = Store.AddProduct(g, f.ContainsKey("cat") ? f["cat"] : "");
				entry = new Entry { Gid = g, Local = added.Id };
				Put(entry);
				created = true;
			}
			else f = SyncFields.FromJson(JsonText.Get(e, "f"));
			var product = Find(entry.Local);
			string pic;
			// A downloaded picture becomes the image, and an explicit empty pic clears it.
			if (f.TryGetValue("pic", out pic) && pictures.ContainsKey(pic ?? "")) product.Image = pictures[pic];
			else if (pic != null && pic.Length == 0 && f.ContainsKey("pic")) product.Image = "";
			// New products and changes from the master overwrite local edits; other members'
			// changes do not.
			ApplyFields(product, entry, f, created || JsonText.Str(e, "origin") == master);
			// Stock rides only with a create, and only when this desktop carries stock.
			if (created && f.ContainsKey("stock") && Caps.Stock)
			{
				Store.SetStock(product, SyncFields.ToQty(f["stock"]), "sync");
				entry.F["stock"] = f["stock"];
			}
			return 1;
		}

		/// <summary>Apply the group's fields. A field this till changed locally since
		/// the last sync is kept unless <paramref name="overwrite"/>, in which case
		/// the group wins and the loss is recorded as a conflict.</summary>
		private void ApplyFields(Product p, Entry e, Dictionary<string, string> groupFields, bool overwrite)
		{
			var caps = Caps;
			var name = groupFields.ContainsKey("name") ? groupFields["name"] : p.Name;
			var parentGid = p.IsVariant ? GidOf(p.Parent) ?? p.Parent : "";
			var current = SyncFields.Of(p, parentGid, e.F.ContainsKey("pic") ? e.F["pic"] : "", caps);
			var take = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (var kv in groupFields)
			{
				if (kv.Key == "stock" || kv.Key == "pic") continue;
				// Fields this desktop cannot hold are skipped, with a note when the value is
				// non-empty and not "0".
				if (!caps.Holds(kv.Key))
				{
					if (kv.Value.Length > 0 && kv.Value != "0") Note(SyncCaps.Why(kv.Key), name);
					continue;
				}
				string synced, now;
				var changedHere = e.F.TryGetValue(kv.Key, out synced) && current.TryGetValue(kv.Key, out now) && now != synced;
				if (changedHere && !overwrite) continue;
				if (changedHere && overwrite && current[kv.Key] != kv.Value) Conflict(name, kv.Key, current[kv.Key], kv.Value);
				take[kv.Key] = kv.Value;
			}
			string parent = null;
			if (take.TryGetValue("parent", out var par)) parent = par.Length > 0 ? LocalOf(par) ?? "" : "";
			SyncFields.ApplyTo(p, take, parent);
			// A group name that applies as empty becomes "?".
			if (take.ContainsKey("name") && p.Name.Length == 0) p.Name = "?";
			string pic;
			// The pic id is recorded only when the product has an image file, or when the id is
			// empty.
			if (groupFields.TryGetValue("pic", out pic)) e.F["pic"] = pic.Length <= 0 || (p.Image ?? "").Trim().Length != 0 ? pic : "";
			// Synced values are refreshed from the product so the next Build sees no diff, while
			// the synced stock is kept.
			var after = SyncFields.Of(p, p.IsVariant ? GidOf(p.Parent) ?? p.Parent : "", e.F.ContainsKey("pic") ? e.F["pic"] : "", caps);
			string stock; e.F.TryGetValue("stock", out stock);
			foreach (var kv in after) e.F[kv.Key] = kv.Value;
			if (stock != null) e.F["stock"] = stock;
			e.PicFile = (p.Image ?? "").Trim();
		}

		/// <summary>This till's own stock moves on <paramref name="gid"/> the group
		/// has not counted yet: acknowledged after <paramref name="through"/>, plus
		/// whatever is still in the outbox.</summary>
		private long OwnAfter(string gid, long through)
		{
			long sum = 0;
			if (_ownSeq == null)
			{
				_ownSeq = new List<long[]>();
				_ownGid = new List<string>();
				var text = Files.Read("own.tsv");
				if (text != null) foreach (var line in text.Replace("\r", "").Split('\n'))
				{
					var f = line.Split('\t');
					long seq, qty;
					if (f.Length >= 3 && long.TryParse(f[0], out seq) && long.TryParse(f[2], out qty)) { _ownSeq.Add(new[] { seq, qty }); _ownGid.Add(f[1]); }
				}
			}
			// Sums moves acknowledged after through, then adds deltas from history still queued.
			for (int i = 0; i < _ownSeq.Count; i++) if (_ownGid[i] == gid && _ownSeq[i][0] > through) sum += _ownSeq[i][1];
			foreach (var o in Outbox)
			{
				long q;
				if (JsonText.Str(o, "k") == "history" && SyncHistory.StockDeltas(JsonText.Get(o, "h")).TryGetValue(gid, out q)) sum += q;
			}
			return sum;
		}
		/// <summary>
		/// Drops own.tsv rows at or below through, as the master's count already includes them. The
		/// file is rewritten only when a row was dropped.
		/// </summary>
		private void Prune(long through)
		{
			var text = Files.Read("own.tsv");
			if (text == null || text.Length == 0) return;
			var b = new StringBuilder();
			var dropped = false;
			foreach (var line in text.Replace("\r", "").Split('\n'))
			{
				var f = line.Split('\t');
				if (f.Length < 3) continue;
				long seq;
				if (long.TryParse(f[0], out seq) && seq <= through) dropped = true;
				else b.Append(line).Append('\n');
			}
			if (dropped) Files.Write("own.tsv", b.ToString());
			_ownSeq = null;
		}

		// ====================================================================
		// HISTORY
		// ====================================================================

		private HashSet<string> HistoryKeys
		{
			get
			{
				// Loaded once from history/keys.txt; MarkHistory appends new keys.
				if (_historyKeys != null) return _historyKeys;
				_historyKeys = new HashSet<string>(StringComparer.Ordinal);
				var text = Files.Read("history/keys.txt");
				if (text != null) foreach (var line in text.Replace("\r", "").Split('\n')) if (line.Length > 0) _historyKeys.Add(line);
				return _historyKeys;
			}
		}
		/// <summary>
		/// Source, kind and receipt number identify a copied sale.
		/// </summary>
		private static string HKey(Dictionary<string, object> h) { return SyncHistory.Key(JsonText.Str(h, "src"), JsonText.Str(h, "kind"), JsonText.Long(h, "no")); }
		private bool HistoryNew(Dictionary<string, object> h) { return !HistoryKeys.Contains(HKey(h)); }
		private void MarkHistory(Dictionary<string, object> h)
		{
			var k = HKey(h);
			// Only a newly added key is appended, so the file has no duplicates.
			if (HistoryKeys.Add(k)) Files.Append("history/keys.txt", k + "\n");
		}
		private static string SafeName(string s)
		{
			var b = new StringBuilder();
			var t = s ?? "";
			// Non-ASCII letters and all other characters become '_'. Example: "Till 2" becomes
			// "Till_2", and an empty name becomes "_".
			for (int i = 0; i < t.Length; i++) { var c = t[i]; b.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_'); }
			return b.Length == 0 ? "_" : b.ToString();
		}
		private void KeepHistory(Sale s)
		{
			// Substring(5) drops the "sync:" prefix, giving one file per month per source till.
			var till = s.Till.StartsWith("sync:") ? s.Till : "sync:?";
			Files.Append("history/" + s.Time.ToString("yyyy-MM", Inv) + "/" + SafeName(till.Substring(5)) + ".tsv", Tsv.SaleTsv(s));
		}
		/// <summary>Other tills' sales kept here, oldest first.</summary>
		public List<Sale> History(DateTime from, DateTime to)
		{
			var list = new List<Sale>();
			// Starts at the first of from's month and reads each month folder up to to, then
			// filters by day.
			for (var m = new DateTime(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1))
			{
				var dir = "history/" + m.ToString("yyyy-MM", Inv);
				foreach (var name in Files.List(dir))
				{
					var text = Files.Read(dir + "/" + name);
					if (text == null) continue;
					foreach (var s in Tsv.ParseSaleTsv(text)) if (s.Time.Date >= from.Date && s.Time.Date <= to.Date) list.Add(s);
				}
			}
			list.Sort((a, b) => a.Time.CompareTo(b.Time));
			return list;
		}

		// ====================================================================
		// FIRST SYNC
		// ====================================================================

		private void MasterFirst()
		{
			// If Push or init fails, init stays "0" and the next Run repeats this; Sent keys stop
			// history being queued twice.
			Progress("products", 0, Store.Products.Count, true);
			Build();
			BuildHistory(true, null);
			SaveState(); SaveOutbox(); SaveSent();
			Progress("upload", 0, Outbox.Count, true);
			Push();
			Call("POST", "/v1/sync/d/init", "{}", true);
			Set("init", "1");
			Progress("done", 1, 1, true);
		}

		/// <summary>A member's first sync, resumable stage by stage: backup,
		/// products, pictures, upload, history.</summary>
		private void MemberFirst()
		{
			// The stage is saved after each step, so a failed pass resumes where it stopped.
			var stage = Get("first_stage");
			if (stage.Length == 0 || stage == "backup")
			{
				Progress("backup", 0, 1, true);
				// The backup path is saved in State.
				var backup = Store.Backup();
				Set("backup", backup ?? "");
				Set("first_stage", "products");
				SaveState();
				stage = "products";
			}
			if (stage == "products")
			{
				var group = new List<object>();
				var after = "";
				long total = 0;
				do
				{
					// The server's "next" token pages the catalogue until it is empty.
					var page = Call("GET", "/v1/sync/d/catalogue?limit=500" + (after.Length > 0 ? "&after=" + Uri.EscapeDataString(after) : ""), null, true);
					group.AddRange(JsonText.Arr(page, "items"));
					total = JsonText.Long(page, "total");
					after = JsonText.Str(page, "next");
					Progress("products", group.Count, Math.Max(total, group.Count), true);
				} while (after.Length != 0);
				var mine = new List<SyncMatch.Item>();
				var theirs = new List<SyncMatch.Item>();
				Store.Locked(() => { foreach (var p in Store.Products) mine.Add(new SyncMatch.Item { Id = p.Id, Barcode = p.Barcode ?? "", Name = p.Name ?? "" }); });
				foreach (var g in group)
				{
					var f = SyncFields.FromJson(JsonText.Get(g, "f"));
					theirs.Add(new SyncMatch.Item { Id = JsonText.Str(g, "gid"), Barcode = f.ContainsKey("barcode") ? f["barcode"] : "", Name = f.ContainsKey("name") ? f["name"] : "" });
				}
				var match = SyncMatch.Match(mine, theirs);
				var localOf = new Dictionary<string, string>(StringComparer.Ordinal);
				// match.Map is keyed by local id; this inverts it to gid to local.
				foreach (var kv in match.Map) localOf[kv.Value] = kv.Key;
				// Products without a parent come first, as in TakeGroupAfterRestore.
				group.Sort((a, b) => (SyncFields.FromJson(JsonText.Get(a, "f")).ContainsKey("parent") && JsonText.Str(JsonText.Get(a, "f"), "parent").Length > 0).CompareTo(JsonText.Str(JsonText.Get(b, "f"), "parent").Length > 0));
				var done = 0;
				Store.Locked(() =>
				{
					foreach (var g in group)
					{
						var gid = JsonText.Str(g, "gid");
						var f = SyncFields.FromJson(JsonText.Get(g, "f"));
						if (f.ContainsKey("parent") && f["parent"].Length > 0 && !Caps.Variants) { Note("skip_variants", f.ContainsKey("name") ? f["name"] : ""); continue; }
						string local;
						// A matched gid reuses the local product; an unmatched one is created
						// under the gid.
						var p = localOf.TryGetValue(gid, out local) ? Find(local) : Store.AddProduct(gid, f.ContainsKey("cat") ? f["cat"] : "");
						var e = new Entry { Gid = gid, Local = p.Id };
						Put(e);
						var values = new Dictionary<string, string>(f, StringComparer.Ordinal);
						values.Remove("pic");
						// The group wins on every field. The picture id is kept as _pic_wanted for
						// the next stage.
						ApplyFields(p, e, values, true);
						if (f.ContainsKey("pic")) e.F["_pic_wanted"] = f["pic"];
						if (f.ContainsKey("stock") && Caps.Stock) { Store.SetStock(p, SyncFields.ToQty(f["stock"]), "sync"); e.F["stock"] = f["stock"]; }
						if (++done % 50 == 0) Progress("products", done, group.Count, true);
					}
					Store.SaveProducts();
				});
				Set("matched", match.Matched);
				Set("kept", match.Kept);
				Set("group_products", group.Count);
				SaveMap();
				Set("first_stage", "pictures");
				SaveState();
				stage = "pictures";
			}
			if (stage == "pictures")
			{
				var wanted = new List<Entry>();
				// Every entry still wanting a picture is collected before downloading.
				foreach (var e in Map.Values) if (e.F.ContainsKey("_pic_wanted") && e.F["_pic_wanted"].Length > 0) wanted.Add(e);
				var done = 0;
				foreach (var e in wanted)
				{
					var pic = e.F["_pic_wanted"];
					var file = Caps.Pictures ? Download(pic, e.F.ContainsKey("name") ? e.F["name"] : "") : "";
					if (!Caps.Pictures) Note("skip_pictures", e.F.ContainsKey("name") ? e.F["name"] : "");
					Store.Locked(() =>
					{
						var p = Find(e.Local);
						if (p != null && file.Length > 0) { p.Image = file; e.PicFile = file; e.F["pic"] = pic; }
						e.F.Remove("_pic_wanted");
					});
					Progress("pictures", ++done, wanted.Count, true);
				}
				// Clears leftover markers, including those whose download gave no file.
				foreach (var e in Map.Values) e.F.Remove("_pic_wanted");
				Store.Locked(() => { Store.SaveProducts(); });
				SaveMap();
				Set("first_stage", "upload");
				SaveState();
				stage = "upload";
			}
			if (stage == "upload")
			{
				// This till's own products and 13 months of its sales go to the group after the
				// catalogue merge.
				Build();
				BuildHistory(true, null);
				SaveState(); SaveOutbox(); SaveSent();
				Progress("upload", 0, Outbox.Count, true);
				Push();
				Set("first_stage", "history");
				SaveState();
				stage = "history";
			}
			if (stage == "history")
			{
				// Product entries up to the join snapshot are skipped, as the catalogue download
				// already covered them.
				Pull(GetLong("snapshot"));
				// A paused group leaves the first sync at this stage for the next pass.
				if (Paused.Length > 0) return;
				// The group is told this member finished; init "1" switches Run to normal passes.
				Call("POST", "/v1/sync/d/init", "{}", true);
				Set("init", "1");
				Set("first_stage", "done");
				SaveState();
				Progress("done", 1, 1, true);
			}
		}

		/// <summary>One product as the group knows it: gid, local id, the picture
		/// file last sent, and the field values last synced.</summary>
		public sealed class Entry
		{
			public string Gid = "";
			public string Local = "";
			public string PicFile = "";
			/// <summary>
			/// Field values last synced, keyed by field name; may also hold "stock" and, during
			/// MemberFirst, "_pic_wanted".
			/// </summary>
			public Dictionary<string, string> F = new Dictionary<string, string>(StringComparer.Ordinal);
		}
	}
}
