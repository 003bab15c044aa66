/*
 * Records a retroactive pay adjustment for one staff member: a signed amount tied to the run it
 * arises from and, once applied, the run that carried it. It counts as applied as soon as
 * AppliedRun holds text, and the applied key is written only then.
 */
namespace ZalteRio
{
    public sealed class PayRetro
    {
        public string Id = "", Staff = "", Name = "", FromRun = "", Reason = "";
        public long Amount;          // signed: an extra is positive, a claw-back negative
        public string By = "", At = "";
        public string AppliedRun = "";
        public bool Applied { get { return AppliedRun.Length > 0; } }

        public JsonObj ToJson()
        {
            JsonObj o = JsonText.Obj().Set("id", Id).Set("staff", Staff).Set("name", Name)
                .Set("from_run", FromRun).Set("amount", Amount)
                .Set("reason", Reason).Set("by", By).Set("at", At);
            if (AppliedRun.Length > 0) o.Set("applied", AppliedRun);
            return o;
        }

        public static PayRetro FromJson(object o)
        {
            if (o == null) return null;
            PayRetro r = new PayRetro();
            r.Id = HrKeys.Cut(JsonText.Str(o, "id"), 40);
            r.Staff = HrKeys.Cut(JsonText.Str(o, "staff"), 40);
            r.Name = HrKeys.Cut(JsonText.Str(o, "name"), 60);
            r.FromRun = HrKeys.Cut(JsonText.Str(o, "from_run"), 40);
            r.Amount = JsonText.Long(o, "amount");
            r.Reason = HrKeys.Cut(JsonText.Str(o, "reason"), 200);
            r.By = HrKeys.Cut(JsonText.Str(o, "by"), 60);
            r.At = JsonText.Str(o, "at");
            r.AppliedRun = HrKeys.Cut(JsonText.Str(o, "applied"), 40);
            // A zero amount is dropped along with a missing staff, but negative claw-backs are
            // kept. A record read without an Id gets a new one.
            if (r.Staff.Length == 0 || r.Amount == 0) return null;
            if (r.Id.Length == 0) r.Id = Ids.New();
            return r;
        }
    }
}
