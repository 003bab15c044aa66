using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Security.Cryptography; using System.Text;
namespace ZalteRio.Restaurant {

 // One thing that happened on the floor: a station finishing, a batch being
 // moved, a table being cleaned.
 public sealed class ServiceEvent {
  public string Id = "", Branch = "";
  public string Order = "";              // kitchen ticket, or a counter checkout number
  public string Visit = "";              // namespace of the batch: the table's name, else the order
  public string Batch = "";
  public string Station = "", Spot = "", Action = "", From = "", To = "";
  /// <summary>
  /// Actor defaults to the unknown value rather than empty.
  /// </summary>
  public string Actor = ServiceActors.Unknown, ActorName = "", Source = "";
  public DateTime At, Recorded;
  /// <summary>
  /// MinValue means the device sent no clock. That is why client_at is only written when it is set.
  /// </summary>
  public DateTime ClientAt = DateTime.MinValue;  // the device's own clock, stored only when sent
  public long Version;
  public string Correlation = "", Reason = "";
  public List<ServiceItem> Items = new List<ServiceItem>();
  public bool Delayed;
  public TargetSnapshot Targets;

  public JsonObj ToJson() {
   JsonObj o = JsonText.Obj().Set("id", Id).Set("branch", Branch).Set("order", Order)
    .Set("visit", Visit).Set("batch", Batch).Set("station", Station).Set("spot", Spot)
    .Set("action", Action).Set("from", From).Set("to", To).Set("actor", Actor)
    .Set("actor_name", ActorName).Set("source", Source)
    .Set("at", Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(At, DateTimeKind.Utc))))
    .Set("recorded", Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(Recorded, DateTimeKind.Utc))))
    .Set("v", Version).Set("corr", Correlation).Set("reason", Reason).Set("delayed", Delayed);
   if (ClientAt != DateTime.MinValue) o.Set("client_at", Stamps.Iso(new DateTimeOffset(DateTime.SpecifyKind(ClientAt, DateTimeKind.Utc))));
   if (Items.Count > 0) {
    List<object> items = new List<object>();
    foreach (ServiceItem it in Items) {
     JsonObj io = JsonText.Obj().Set("id", it.Id).Set("name", it.Name).Set("qty", it.Qty);
     // Optional item fields are left out of the JSON when empty. On read, a missing field comes
     // back as an empty string, which round-trips.
     if (it.Pid.Length > 0) io.Set("pid", it.Pid);   // the POS product
     if (it.Cat.Length > 0) io.Set("cat", it.Cat);
     items.Add(io);
    }
    o.Set("items", items);
   }
   if (Targets != null) o.Set("targets", Targets.ToJson());
   return o;
  }

  public static ServiceEvent FromJson(object o) {
   if (o == null) return null;
   ServiceEvent e = new ServiceEvent {
    Id = JsonText.Str(o, "id"), Branch = JsonText.Str(o, "branch"), Order = JsonText.Str(o, "order"),
    Visit = JsonText.Str(o, "visit"), Batch = JsonText.Str(o, "batch"), Station = JsonText.Str(o, "station"),
    Spot = JsonText.Str(o, "spot"), Action = JsonText.Str(o, "action"), From = JsonText.Str(o, "from"),
    To = JsonText.Str(o, "to"), Actor = JsonText.Str(o, "actor", ServiceActors.Unknown),
    ActorName = JsonText.Str(o, "actor_name"), Source = JsonText.Str(o, "source"),
    Version = JsonText.Long(o, "v"), Correlation = JsonText.Str(o, "corr"),
    Reason = JsonText.Str(o, "reason"), Delayed = JsonText.Bool(o, "delayed")
   };
   // A missing or unparsable stamp reads back as DateTime.MinValue.
   e.At = Utc(JsonText.Str(o, "at")); e.Recorded = Utc(JsonText.Str(o, "recorded"));
   string ca = JsonText.Str(o, "client_at");
   if (ca.Length > 0) e.ClientAt = Utc(ca);
   List<object> items = JsonText.Arr(o, "items");
   if (items != null) foreach (object i in items)
    e.Items.Add(new ServiceItem { Id = JsonText.Str(i, "id"), Name = JsonText.Str(i, "name"), Qty = JsonText.Long(i, "qty"), Pid = JsonText.Str(i, "pid"), Cat = JsonText.Str(i, "cat") });
   Dictionary<string, object> t = JsonText.Obj(o, "targets");
   if (t != null) e.Targets = TargetSnapshot.FromJson(t);
   // An actor stored as an empty string is normalised back to unknown.
   if (e.Actor.Length == 0) e.Actor = ServiceActors.Unknown;
   return e;
  }

  // Corrupt stamps become "not recorded" rather than a thrown request: one bad
  // row must not be able to take the whole board down.
  public static DateTime Utc(string iso) {
   DateTimeOffset dto;
   // Parsing uses the invariant culture. A stamp without an offset is read as local time before
   // conversion.
   if (string.IsNullOrEmpty(iso) || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out dto)) return DateTime.MinValue;
   return dto.UtcDateTime;
  }
 }

 public sealed class ServiceItem {
  public string Id = "", Name = "";
  public long Qty;
  public string Pid = "", Cat = "";
 }

 public static class ServiceActors {
  public const string Unknown = "unknown", Guest = "guest", System = "system";
  // True for a named person, false for a guest, the system or an unknown actor.
  public static bool IsPerson(string actor) { return !string.IsNullOrEmpty(actor) && actor != Unknown && actor != Guest && actor != ServiceActors.System; }
 }

 // The actions a service event may record.
 public static class ServiceActions {
  public const string
   Submitted = "submitted", Added = "added", Start = "start", Pause = "pause",
   Resume = "resume", Ready = "ready", Rework = "rework", Waste = "waste",
   Served = "served", Cleared = "cleared", Cancel = "cancel",
   Seat = "seat", Checkout = "checkout", Close = "close",
   CleanClaim = "clean_claim", Clean = "clean", Moved = "moved",
   Override = "override", Claim = "claim";

  public static bool NeedsReason(string action) {
   // These actions need a reason to be recorded; the others do not.
   return action == Pause || action == Rework || action == Waste || action == Cancel || action == Override;
  }
 }

 public static class ServiceIds {
  // Batch keys sort by (order, station), so a replay that orders rows by key
  // gets the same board every device shows.
  public static string BatchKey(long ticketNo, string station) {
   // Zero-padding to 10 digits keeps the text order the same as the number order for non-negative
   // tickets. An empty station becomes kitchen.
   return "K" + ticketNo.ToString("D10", CultureInfo.InvariantCulture) + "." + (string.IsNullOrEmpty(station) ? "kitchen" : station);
  }
  /// <summary>
  /// The V and K prefixes keep visit keys and batch keys from colliding.
  /// </summary>
  public static string VisitKey(string visit) { return "V" + visit; }

  // Stable per (subject, version, action): re-syncing the same change returns
  // the original id and is recognised as a duplicate rather than applied twice.
  public static string EventId(string subject, long version, string action) {
   using (SHA256 sha = SHA256.Create()) {
    // The parts are joined with "|", so a subject that itself contains "|" can give the same input
    // as a different split.
    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(subject + "|" + version.ToString(CultureInfo.InvariantCulture) + "|" + action));
    StringBuilder sb = new StringBuilder();
    // The first 10 hash bytes give a 20-character hex id.
    for (int i = 0; i < 10; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
    return sb.ToString();
   }
  }
 }
}
