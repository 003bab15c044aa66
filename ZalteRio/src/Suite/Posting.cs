/*
 * Plain data holders with no behaviour: a posting request carries its lines, each with separate
 * debit and credit amounts, and a staff window spans From to To with a working flag and reason.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text;
namespace ZalteRio.Suite {
 public sealed class PostingRequest {
  public DateTimeOffset At; public string Tenant = "", Source = "", SourceRef = "";
  public string Branch = "", Memo = ""; public List<PostingLine> Lines = new List<PostingLine>();
 }
 public sealed class PostingLine {
  public long Debit, Credit;
  public string AccountKey = "", PartyKind = "", PartyId = "", Branch = "", TaxCode = "", Memo = "";
 }
 public sealed class StaffWindow {
  public DateTimeOffset From, To; public bool Working; public string Reason = "";
 }
}
