/*
 * Converts document and bill amounts into a base currency. Rates carry six implied decimals, so
 * 1000000 is a factor of one, and Exact rescales between the two currencies' digit counts. Prepare
 * stores the converted totals and per-line figures, and Total and Balance read them back or
 * convert on the fly.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Numerics;
namespace ZalteRio.Books{public sealed class BooksFxAmounts{public long Total,Tax,Net;public List<long> Nets=new List<long>();public List<long> Taxes=new List<long>();}
public static class BooksFx{public static readonly string[] Currencies={"AED","EGP","USD","EUR","GBP","SAR","INR","PKR","BDT","JPY","KWD","BHD","OMR"};
/// <summary>
/// An empty code means two digits, and a code outside Currencies throws.
/// </summary>
public static int Digits(string currency){if(string.IsNullOrEmpty(currency))return 2;if(!Currencies.Contains(currency))throw new BooksException("bks_invalid_currency");return currency=="JPY"?0:currency=="KWD"||currency=="BHD"||currency=="OMR"?3:2;}
public static long Scale(string currency){return Digits(currency)==3?1000:Digits(currency)==0?1:100;}
/// <summary>
/// Same-currency pairs must use rate 1000000, a factor of exactly one.
/// </summary>
public static void Validate(string currency,string baseCurrency,long rate){if(string.IsNullOrEmpty(currency)||string.IsNullOrEmpty(baseCurrency))throw new BooksException("bks_invalid_currency");Digits(currency);Digits(baseCurrency);if(rate<=0||rate>1000000000000L||currency==baseCurrency&&rate!=1000000L)throw new BooksException("bks_invalid_currency");}
/// <summary>
/// For example, 1000 in a two-digit currency at rate 2500000 into a three-digit one gives 1000 ×
/// 2.5 × 1000 / 100 = 25000.
/// </summary>
public static decimal Exact(long amount,string currency,string baseCurrency,long rate){if(rate<=0||rate>1000000000000L)throw new BooksException("bks_invalid_currency");return amount*(rate/1000000m)*Scale(baseCurrency)/Scale(currency);}
public static long Convert(long amount,string currency,string baseCurrency,long rate){return BooksDocumentRules.Round(Exact(amount,currency,baseCurrency,rate));}
/// <summary>
/// Total and tax are rounded separately and net is their difference, so the three agree. Line nets
/// and taxes are then allocated from exact values against those header figures.
/// </summary>
public static BooksFxAmounts Amounts(long total,long tax,IList<BooksDocumentLine> lines,string currency,string baseCurrency,long rate){var result=new BooksFxAmounts{Total=Convert(total,currency,baseCurrency,rate),Tax=Convert(tax,currency,baseCurrency,rate)};result.Net=checked(result.Total-result.Tax);result.Nets=BooksDocumentRules.Allocate(lines.Select(l=>Exact(l.Net,currency,baseCurrency,rate)).ToList(),result.Net);result.Taxes=BooksDocumentRules.Allocate(lines.Select(l=>Exact(l.Tax,currency,baseCurrency,rate)).ToList(),result.Tax);return result;}
public static BooksFxAmounts Amounts(BooksDocument d){return Amounts(d.Total,d.Tax,d.Lines,d.Currency,d.BaseCurrency,d.Fx);}
public static BooksFxAmounts Amounts(BooksBill b){return Amounts(b.Total,b.Tax,b.Lines,b.Currency,b.BaseCurrency,b.Fx);}
/// <summary>
/// Only reverse-charge lines get tax, taken from their base net times Rate/10000. Nets must align
/// with b.Lines by index.
/// </summary>
public static List<long> ReverseTaxes(BooksBill b,BooksFxAmounts amounts){var exact=b.Lines.Select((l,i)=>l.TaxKind=="reverse_charge"?amounts.Nets[i]*(l.Rate/10000m):0m).ToList();return BooksDocumentRules.Allocate(exact,BooksDocumentRules.Round(exact.Sum()));}
public static void Prepare(BooksDocument d,string baseCurrency){Validate(d.Currency,baseCurrency,d.Fx);d.BaseCurrency=baseCurrency;var a=Amounts(d);d.BaseTotal=a.Total;d.BaseTax=a.Tax;d.BaseNet=a.Net;d.BaseBalance=a.Total;for(int i=0;i<d.Lines.Count;i++){d.Lines[i].BaseNet=a.Nets[i];d.Lines[i].BaseTax=a.Taxes[i];}}
/// <summary>
/// Unlike documents, bills deduct what was already paid from the base balance.
/// </summary>
public static void Prepare(BooksBill b,string baseCurrency){Validate(b.Currency,baseCurrency,b.Fx);b.BaseCurrency=baseCurrency;var a=Amounts(b);b.BaseTotal=a.Total;b.BaseTax=a.Tax;b.BaseNet=a.Net;b.BaseBalance=checked(a.Total-b.ExistingPaid);for(int i=0;i<b.Lines.Count;i++){b.Lines[i].BaseNet=a.Nets[i];b.Lines[i].BaseTax=a.Taxes[i];}}
/// <summary>
/// Without a stored base, the empty base code falls back to two digits.
/// </summary>
public static long Total(BooksDocument d){return d.BaseCurrency.Length>0?d.BaseTotal:Convert(d.Total,d.Currency,"",d.Fx);}
/// <summary>
/// Records without a base currency are treated as already in base, so each base field copies its
/// original.
/// </summary>
public static BooksDocument Legacy(BooksDocument d){if(string.IsNullOrEmpty(d.BaseCurrency)){d.BaseCurrency=d.Currency;d.BaseTotal=d.Total;d.BaseTax=d.Tax;d.BaseNet=d.Net;d.BaseBalance=d.Balance;foreach(var l in d.Lines){l.BaseNet=l.Net;l.BaseTax=l.Tax;}}return d;}
public static BooksBill Legacy(BooksBill b){if(string.IsNullOrEmpty(b.BaseCurrency)){b.BaseCurrency=b.Currency;b.BaseTotal=b.Total;b.BaseTax=b.Tax;b.BaseNet=b.Net;b.BaseBalance=b.Balance;foreach(var l in b.Lines){l.BaseNet=l.Net;l.BaseTax=l.Tax;}}return b;}
public static long Total(BooksBill b){return b.BaseCurrency.Length>0?b.BaseTotal:Convert(b.Total,b.Currency,"",b.Fx);}
public static long Balance(BooksDocument d){return d.Currency==d.BaseCurrency?d.Balance:d.BaseCurrency.Length>0?d.BaseBalance:Convert(d.Balance,d.Currency,"",d.Fx);}
public static long Balance(BooksBill b){return b.Currency==b.BaseCurrency?b.Balance:b.BaseCurrency.Length>0?b.BaseBalance:Convert(b.Balance,b.Currency,"",b.Fx);}
/// <summary>
/// Returns the carrying share for a partial amount, carrying × amount / balance rounded half up,
/// computed in BigInteger so the product cannot overflow; a full release returns all of the
/// carrying. For example, balance 3, carrying 10 and amount 2 give 20/3 = 6 remainder 2, which
/// rounds to 7.
/// </summary>
public static long Release(long balance,long carrying,long amount){if(balance<=0||carrying<0||amount<=0||amount>balance)throw new BooksException("bks_invalid_entry");if(amount==balance)return carrying;var q=BigInteger.DivRem(new BigInteger(carrying)*new BigInteger(amount),new BigInteger(balance),out BigInteger r);if(r*2>=balance)q+=1;return(long)q;}
public static string Format(long amount,string currency,IFormatProvider culture){decimal v=amount/(decimal)Scale(currency);return v.ToString("N"+Digits(currency),culture);}}}
