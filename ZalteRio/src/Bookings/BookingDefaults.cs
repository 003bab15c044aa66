/*
 * Loads an embedded JSON resource named countries/<CODE>.json from the assembly that holds
 * CountryPack and turns it into booking defaults for a country and business type. Data returns the
 * pack's bookings section as parsed. Settings builds a BookingSettings from that section plus the
 * hr holidays, then applies business-type switches. Services builds one starter service without
 * reading the pack. Each call opens and parses the resource again, and nothing is shared between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZalteRio.Bookings
{
    public static class BookingDefaults
    {
        public static Dictionary<string, object> Data(string country)
        {
            // The country code is upper-cased, so "de" and "DE" open the same resource; a null
            // country throws before any lookup.
            using (Stream stream = typeof(CountryPack).Assembly.GetManifestResourceStream("countries/" + country.ToUpperInvariant() + ".json"))
            {
                // A country without a pack gets an empty dictionary instead of an exception.
                if (stream == null) { return new Dictionary<string, object>(); }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return JsonText.Obj(JsonText.ParseObject(reader.ReadToEnd()), "bookings");
                }
            }
        }

        public static BookingSettings Settings(string country, string business = "other")
        {
            Dictionary<string, object> root;
            using (Stream stream = typeof(CountryPack).Assembly.GetManifestResourceStream("countries/" + country.ToUpperInvariant() + ".json"))
            {
                // With no pack, the plain defaults come back: BusinessType stays "other" whatever
                // business was passed, no restaurant or studio switches are applied, and Reminders
                // stays false.
                if (stream == null) { return new BookingSettings(); }
                using (StreamReader reader = new StreamReader(stream)) { root = JsonText.ParseObject(reader.ReadToEnd()); }
            }
            Dictionary<string, object> book = JsonText.Obj(root, "bookings");
            BookingSettings settings = new BookingSettings
            {
                BusinessType = business,
                Slot = JsonText.Int(book, "slot", 15),
                MinNotice = JsonText.Int(book, "min_notice", 60),
                CancelHours = JsonText.Int(book, "cancel_hours", 24),
                QuietFrom = JsonText.Int(book, "quiet_from", 21 * 60),
                QuietTo = JsonText.Int(book, "quiet_to", 9 * 60),
            };
            // Keys "0" to "6" all get the same single opens/closes range (fallback 09:00 to
            // 17:00), so every day starts out open.
            for (int day = 0; day < 7; day = day + 1)
            {
                settings.Hours[day.ToString()] = new List<BookingHours> { new BookingHours { From = JsonText.Str(book, "opens", "09:00"), To = JsonText.Str(book, "closes", "17:00") } };
            }
            // Entries that are not JSON objects are skipped, and an object without a date adds an
            // empty string.
            foreach (object entry in JsonText.Arr(JsonText.Obj(root, "hr"), "holidays"))
            {
                Dictionary<string, object> item = entry as Dictionary<string, object>;
                if (item != null) { settings.Holidays.Add(JsonText.Str(item, "date", "")); }
            }
            if (business == "restaurant")
            {
                settings.BookPage = false; settings.ReservePage = true;
                // Only restaurants get these pairs (2 to 60, 4 to 90, 100 to 120); every other
                // type keeps an empty dictionary.
                settings.TableTurnMinutes = new Dictionary<int, int> { { 2, 60 }, { 4, 90 }, { 100, 120 } };
            }
            if (business == "studio") { settings.ClassesPage = true; }
            // This runs only when a pack was found, which is the only path where Reminders becomes
            // true.
            settings.Reminders = true;
            return settings;
        }

        public static List<BookingService> Services(string business, string language)
        {
            LocaleStrings strings = L.For(language);
            // Maps the business type to one resource kind, e.g. "clinic" or "studio" gives "room"
            // and "car_wash" gives "bay"; any unlisted type gives "" and so no resource kinds.
            string kind = business == "salon" ? "chair" : (business == "clinic" || business == "studio") ? "room" : (business == "car_wash" || business == "repair") ? "bay" : business == "restaurant" ? "table" : "";
            List<BookingService> result = new List<BookingService>();
            // Exactly one service is returned: 60 minutes for restaurants and 30 for everything
            // else, with capacity 10 for studios and 1 otherwise.
            result.Add(new BookingService { Name = strings.T("apt_starter_" + business), Duration = business == "restaurant" ? 60 : 30, ResourceKinds = kind.Length == 0 ? new List<string>() : new List<string> { kind }, Capacity = business == "studio" ? 10 : 1 });
            return result;
        }
    }
}
