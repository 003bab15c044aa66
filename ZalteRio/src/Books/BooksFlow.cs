/*
 * Creates and converts sales documents. Copy clones a document under a new id and day. Convert
 * turns selected quantities of a quote, order or delivery into a child document and records them
 * as Converted on the source. Complete then marks the child's quantities as Completed and updates
 * an order's status.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace ZalteRio.Books{public sealed class BooksQuantity{public int Line;public long Quantity;}
public static class BooksFlow{public static readonly string[] Kinds={"invoice","credit","quote","order","delivery"};
public static bool NonFinancial(string kind){return kind=="quote"||kind=="order"||kind=="delivery";}
public static string Title(string kind){return kind=="credit"?"bks_credit_note":kind=="quote"?"bks_quote":kind=="order"?"bks_order":kind=="delivery"?"bks_delivery":"bks_invoice";}
public static string Path(string kind){return kind=="credit"?"credits":kind=="quote"?"quotes":kind=="order"?"orders":kind=="delivery"?"deliveries":"invoices";}
/// <summary>
/// Every kind other than quote or order gets the DN- prefix.
/// </summary>
public static string Prefix(string kind){return kind=="quote"?"QT-":kind=="order"?"SO-":"DN-";}
/// <summary>
/// The due date keeps the source's gap, so a due date 30 days after the source day stays 30 days
/// after the new day. Contact is copied into a new object.
/// </summary>
public static BooksDocument Copy(BooksDocument source,string id,string day){var d=new BooksDocument{Id=id,Kind=source.Kind,Customer=source.Customer,Branch=source.Branch,Day=day};var t=BooksKeys.ParseDay(day);d.Due=BooksKeys.Day(t.AddDays((BooksKeys.ParseDay(source.Due)-BooksKeys.ParseDay(source.Day)).Days));d.Currency=source.Currency;d.BaseCurrency=source.BaseCurrency;d.FxRateDay=source.FxRateDay;d.Salesperson=source.Salesperson;d.SalespersonName=source.SalespersonName;d.Terms=source.Terms;d.Notes=source.Notes;d.PoReference=source.PoReference;d.Inclusive=source.Inclusive;d.DocumentDiscount=source.DocumentDiscount;d.Fx=source.Fx;d.Contact=new BooksContact{Id=source.Contact.Id,Name=source.Contact.Name,Address=source.Contact.Address,Email=source.Contact.Email,Phone=source.Contact.Phone,TaxNumber=source.Contact.TaxNumber};d.Lines=source.Lines.Select(Line).ToList();return d;}
/// <summary>
/// Converted, Completed and SourceLine are not carried over.
/// </summary>
static BooksDocumentLine Line(BooksDocumentLine l){return new BooksDocumentLine{Product=l.Product,Description=l.Description,Unit=l.Unit,TaxCode=l.TaxCode,Account=l.Account,CostCentre=l.CostCentre,Quantity=l.Quantity,Price=l.Price,Discount=l.Discount,DiscountPercent=l.DiscountPercent};}
public static BooksDocument Convert(BooksDocument source,string id,string target,string day,IList<BooksQuantity> selected){
// A quote must be accepted first. Quotes go to order or invoice, orders to delivery or invoice,
// and deliveries to invoice. After the first conversion every later one must target the same kind,
// and the day cannot precede the source's day.
bool quote=source.Kind=="quote",order=source.Kind=="order",delivery=source.Kind=="delivery";if((!quote&&!order&&!delivery)||source.Status=="draft"||source.Status=="closed"||source.Status=="declined"||source.Status=="expired"||quote&&source.Status!="accepted"||quote&&target!="order"&&target!="invoice"||order&&target!="delivery"&&target!="invoice"||delivery&&target!="invoice"||source.ConversionKind.Length>0&&source.ConversionKind!=target||BooksKeys.ParseDay(day)<BooksKeys.ParseDay(source.Day))throw new BooksException("bks_conversion_invalid");
// Each selected line must be in range, have a positive quantity and be listed only once.
if(selected==null||selected.Count==0||selected.Count>source.Lines.Count||selected.Any(q=>q==null||q.Line<0||q.Line>=source.Lines.Count||q.Quantity<=0)||selected.Select(q=>q.Line).Distinct().Count()!=selected.Count)throw new BooksException("bks_conversion_invalid");
var result=Copy(source,id,day);result.Kind=target;result.From=source.Id;result.Lines.Clear();result.DocumentDiscount=0;
// The document discount is split across all source lines in proportion to each line's exact net
// after its own discount; a zero total gives every line nothing.
var exact=source.Lines.Select(l=>(decimal)l.Quantity*l.Price/1000m-(l.Discount>0?l.Discount:(decimal)l.Quantity*l.Price/1000m*l.DiscountPercent/10000m)).ToList();decimal total=exact.Sum();var discounts=BooksDocumentRules.Allocate(exact.Select(v=>total==0?0m:source.DocumentDiscount*v/total).ToList(),source.DocumentDiscount);
// Discounts are rounded on the cumulative converted quantity and then differenced, so partial
// conversions add up. A discount of 10 over quantity 3, converted as 1 and then 2, gives 3 and
// then 10 - 3 = 7.
foreach(var request in selected.OrderBy(q=>q.Line)){var l=source.Lines[request.Line];long converted=checked(l.Converted+request.Quantity);if(converted>l.Quantity)throw new BooksException("bks_conversion_invalid");var line=Line(l);line.Quantity=request.Quantity;line.SourceLine=request.Line;line.Discount=checked(BooksDocumentRules.Round(l.Discount*(decimal)converted/l.Quantity)-BooksDocumentRules.Round(l.Discount*(decimal)l.Converted/l.Quantity));decimal discount=discounts[request.Line];result.DocumentDiscount=checked(result.DocumentDiscount+BooksDocumentRules.Round(discount*converted/l.Quantity)-BooksDocumentRules.Round(discount*l.Converted/l.Quantity));result.Lines.Add(line);}
// Source counters change only after every line has passed the check above, so a rejected request
// leaves the source untouched.
foreach(var request in selected)source.Lines[request.Line].Converted=checked(source.Lines[request.Line].Converted+request.Quantity);source.ConversionKind=target;if(quote&&source.Lines.All(l=>l.Converted==l.Quantity))source.Status="converted";return result;}
/// <summary>
/// Quantities are summed per source line first, so repeated child lines against one source line
/// cannot together exceed Converted.
/// </summary>
public static void Complete(BooksDocument source,BooksDocument child){if(child.From!=source.Id||source.ConversionKind!=child.Kind)throw new BooksException("bks_conversion_invalid");var added=new Dictionary<int,long>();foreach(var line in child.Lines){if(line.SourceLine<0||line.SourceLine>=source.Lines.Count)throw new BooksException("bks_conversion_invalid");var l=source.Lines[line.SourceLine];long sum;added.TryGetValue(line.SourceLine,out sum);sum=checked(sum+line.Quantity);added[line.SourceLine]=sum;if(checked(l.Completed+sum)>l.Converted)throw new BooksException("bks_conversion_invalid");}
foreach(var line in child.Lines){var l=source.Lines[line.SourceLine];l.Completed=checked(l.Completed+line.Quantity);}
// An order becomes delivered or invoiced only when every line is fully completed; otherwise it is
// marked partly delivered or partly invoiced.
if(source.Kind=="order")source.Status=source.Lines.All(l=>l.Completed==l.Quantity)?child.Kind=="delivery"?"delivered":"invoiced":child.Kind=="delivery"?"partly_delivered":"partly_invoiced";}}
}
