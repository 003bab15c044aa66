/*
 * Loads the data files for countries, books, HR, clock devices and disposable email through their
 * readers, and checks the values the till relies on. The country test swaps Host.CountryProvider
 * to the UAE pack and restores it with Host.Reset in a finally, so the shared host is reset even
 * when an assertion fails. The xUnit Host collection keeps this class from running in parallel
 * with others in that collection. The books test takes one receipt through AccBuilder,
 * BooksPosFeed and BooksRules.Prepare, then totals the posted lines per account.
 */
using ZalteRio;
using ZalteRio.Books;
using ZalteRio.Books.Ports;
using ZalteRio.Devices;
using Xunit;

namespace SolsaTec.Tests
{
    // The data files embedded under ZalteRio/resources.
    [Collection("Host")]
    public class DataFilesTests
    {
        [Fact]
        public void Country_pack_for_the_UAE_and_its_money()
        {
            // Codes come back upper-case, and Of also accepts lower-case input.
            Assert.Equal(new[] { "AE", "EG" }, CountryPacks.Codes());
            var ae = CountryPacks.Of("ae");
            Assert.Equal(("AE", "AED", 5m, "971"), (ae.Code, ae.CurrencyCode, ae.VatPercent, ae.PhoneCountryCode));
            // Mobile is a pattern: the ten-digit sample matches and the eleven-digit one does not.
            Assert.Matches(ae.Mobile, "0501234567");
            Assert.DoesNotMatch(ae.Mobile, "01001234567");
            Assert.Equal(DayOfWeek.Monday, ae.WeekStart);
            // An alternate spelling counts as the home currency, and the symbol depends on the
            // language asked for.
            Assert.True(ae.IsHomeCurrency("Dhs"));
            Assert.Equal("د.إ", ae.CurrencySymbolIn("ar"));
            // Fill replaces {cur} with the currency code and {cur_minors} with the minor-unit
            // name, and leaves the rest of the text as it is.
            Assert.Equal("15.00 AED, fils", CountryTokens.Fill("15.00 {cur}, {cur_minors}", "en", ae));
            Assert.Equal("EGP", CountryPacks.Of("EG").CurrencyCode);
            Assert.Equal("EG", CountryPacks.Of("XX").Code);        // unknown falls back to the default
            // The default pack agrees with the built-in Egypt pack, here on its PayQr setting.
            Assert.Equal(CountryPack.BuiltInEgypt().PayQr, CountryPacks.Default.PayQr);

            // With the UAE as host country, ToMinor works in hundredths (12.5 becomes 1250) and
            // the receipt rules switch to the UAE tax-id label.
            Host.CountryProvider = () => CountryPacks.Of("AE");
            try
            {
                Assert.Equal(1250, Money.ToMinor(12.5m));
                Assert.Equal("AE", ReceiptCountryRules.For(Host.Country).Code);
                Assert.Equal("TRN", ReceiptCountryRules.For(Host.Country).TaxId.Get(false));
            }
            finally { Host.Reset(); }
        }

        [Fact]
        public void Egypt_books_pack_takes_a_posted_pos_day_to_its_accounts()
        {
            var pack = BooksPack.Of("EG");
            Assert.Equal("EGP", pack.Currency);
            // The pack's fiscal start must pass the same check that setup uses.
            Assert.True(BooksSetup.FiscalStart(pack.FiscalStart));
            var vat = pack.Taxes.Single(t => t.Kind == "standard");
            // Rates are whole hundredths of a percent, so 14% is 1400, each with the day it took
            // effect.
            Assert.Equal((1400L, "2017-07-01"), (vat.Rate, vat.Effective));

            var snap = new BooksSnapshot { Tenant = "t1", Day = new DateTime(2026, 12, 15), Currency = pack.Currency };
            // Each account gets its code as id, and accounts with a system role are indexed by
            // that role in snap.System, so Prepare can resolve them.
            foreach (var a in pack.Accounts)
            {
                a.Id = a.Code;
                snap.Accounts[a.Id] = a;
                if (a.System.Length > 0) snap.System[a.System] = a.Id;
            }
            // Passing the same account as old and new checks every pack account against the full
            // account map.
            foreach (var a in pack.Accounts) BooksRules.Account(a, a, snap.Accounts);   // each one is a valid, locked-in-place account

            // One receipt in minor units: 11400 is 10000 of sales plus 1400 VAT, paid 6000 cash,
            // 5000 card and 400 CardQr, against 4000 of cost.
            var sale = new AccReceipt { Number = "1001", Day = snap.Day, Time = snap.Day.AddHours(10), VatPctH = 1400,
                Total = 11400, Vat = 1400, Cash = 6000, Card = 5000, CardQr = 400, Cost = 4000 };
            var journal = AccBuilder.Build(snap.Day, snap.Day, new[] { sale }, null, new AccOptions { SalesBy = AccOptions.BySingle });
            // Totals reduces the one-day journal to the day figures that Changes turns into feed
            // requests.
            var day = BooksPosFeed.Totals(journal, BooksPosFeed.SystemAccount);
            var at = new DateTimeOffset(snap.Day.AddHours(23), TimeSpan.FromHours(2));
            var posted = new Dictionary<string, long>();
            // With an empty balance list, the requests carry the whole day. Each prepared line
            // adds debit minus credit, so credit accounts come out negative.
            foreach (var request in BooksPosFeed.Changes("t1", "main", at, "2026-12-15", 0, new List<BooksFeedBalance>(), day))
                foreach (var line in BooksRules.Prepare(request, snap, "E1", "pos").Lines)
                    posted[line.Account] = posted.GetValueOrDefault(line.Account) + line.Debit - line.Credit;
            // The entries balance: 6000 + 5000 + 400 + 4000 equals 1400 + 10000 + 4000.
            Assert.Equal(new Dictionary<string, long>
            {
                { "1010", 6000 }, { "1030", 5000 }, { "1040", 400 },      // cash, card and wallet clearing
                { "2100", -1400 }, { "4010", -10000 },                    // VAT output, sales
                { "5010", 4000 }, { "1200", -4000 }                       // cost of goods, inventory
            }, posted);
        }

        [Fact]
        public void Uae_weekend_and_public_holidays_cost_no_leave()
        {
            // With no saved settings, From takes the weekend, leave types and holidays from the
            // country's pack.
            var ae = HrSettings.From(null, "AE");
            // Weekend days are DayOfWeek numbers: 0 is Sunday and 6 is Saturday.
            Assert.Equal(new[] { 0, 6 }, ae.Weekend.OrderBy(d => d));
            Assert.True(ae.Pack.Gratuity && ae.Pack.Wps);
            Assert.Equal(30, ae.Type("annual").Days);
            // Mon 30 Nov .. Sun 6 Dec 2026: 1-3 Dec are Commemoration and National Day, 5-6 Dec the weekend.
            Assert.Equal(2m, HrLeave.CountDays(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), false, null, ae));
            // A single day that is a holiday costs no leave.
            Assert.Equal(0m, HrLeave.CountDays(new DateTime(2026, 12, 2), new DateTime(2026, 12, 2), true, null, ae));
            var eg = HrSettings.From(null, "EG");
            Assert.Equal(new[] { 5 }, eg.Weekend);
            // Egypt's weekend is only Friday (5), and the UAE's holidays do not apply, so the same
            // week costs 6 days.
            Assert.Equal(6m, HrLeave.CountDays(new DateTime(2026, 11, 30), new DateTime(2026, 12, 6), false, null, eg));
            Assert.True(eg.IsHoliday(new DateTime(2027, 1, 7)));
            Assert.NotEmpty(HrPack.Of("AE").Ramadan);
        }

        [Fact]
        public void Clock_catalog_lists_the_brands_the_code_talks_to()
        {
            Assert.Equal(new[] { "ZKTeco", "Hikvision", "Anviz", "Suprema" }, AttDeviceCatalog.Brands());
            var k40 = AttDeviceCatalog.Get("zk-k40");
            Assert.Equal(("ZKTeco", "zk", AttDeviceModel.VerifiedSimulator), (k40.Brand, k40.Bridge, k40.Verified));
            Assert.True(k40.Supports("push") && !k40.Supports("hook"));
            Assert.Contains("4370", k40.Steps.Single().Network);
            // Find ignores case, spaces and dashes in the model text, and an empty brand searches
            // every brand. Get and Find return the same instance; a model asked for under the
            // wrong brand gives null.
            Assert.Same(k40, AttDeviceCatalog.Find("", "k-40"));
            Assert.Equal("zk-speedface-v5l", AttDeviceCatalog.Find("zkteco", "V5L").Id);
            Assert.Equal("hik-ds-k1t341amf", AttDeviceCatalog.Find("Hikvision", "ds k1t341 amf").Id);
            Assert.Null(AttDeviceCatalog.Find("Anviz", "K40"));
            Assert.Null(AttDeviceCatalog.Get("nope"));
            var profiles = AttFileProfiles.All.Select(p => p.Id).ToList();
            // Every catalogue model must name only known file profiles, a known bridge or none,
            // and a brand that has file profiles. It must also have exactly one set of steps with
            // USB instructions.
            foreach (var m in AttDeviceCatalog.All)
            {
                Assert.All(m.Files, f => Assert.Contains(f, profiles));
                Assert.Contains(m.Bridge, new[] { "", BridgeDevice.Zk, BridgeDevice.Hik, BridgeDevice.Anviz });
                Assert.Contains(m.Brand, AttFileProfiles.All.Select(p => p.Brand));
                Assert.NotEmpty(m.Steps.Single().Usb);
            }
        }

        [Fact]
        public void Email_check_flags_a_throwaway_inbox_and_passes_a_real_one()
        {
            // The lookup ignores case, and the error carries the Disposable code.
            var bad = EmailCheck.Check("Someone@Mailinator.com");
            Assert.Equal((EmailVerdict.Error, EmailCheck.Disposable), (bad.Verdict, bad.Code));
            Assert.True(EmailCheck.IsDisposable("inbox.guerrillamail.com"));     // subdomains of a listed host
            Assert.False(EmailCheck.IsDisposable("proton.me"));
            Assert.True(EmailCheck.Check("someone@proton.me").Ok);
            Assert.True(EmailCheck.Check("mona@example.com").Ok);
            // Over ten listed hosts shows the list really loaded from its data file.
            Assert.True(EmailCheck.DisposableCount > 10);
        }
    }
}
