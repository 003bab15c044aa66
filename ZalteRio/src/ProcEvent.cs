/*
 * Records one audit-trail entry of a purchase request as five strings. ToJson and From use the
 * same five keys, so an entry written by one reads back whole through the other.
 */
namespace ZalteRio
{
	// One entry of a purchase request's audit trail.
	public sealed class ProcEvent
	{
		public string At = "";
		public string By = "";
		public string Name = "";
		public string What = "";
		public string Note = "";

		public JsonObj ToJson()
		{
			return JsonText.Obj().Set("at", At).Set("by", By).Set("name", Name).Set("what", What).Set("note", Note);
		}

		public static ProcEvent From(object o)
		{
			var e = new ProcEvent();
			e.At = JsonText.Str(o, "at"); e.By = JsonText.Str(o, "by"); e.Name = JsonText.Str(o, "name");
			e.What = JsonText.Str(o, "what"); e.Note = JsonText.Str(o, "note");
			return e;
		}
	}
}
