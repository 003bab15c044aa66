/*
 * Renders one appointment as an iCalendar VCALENDAR holding a single VEVENT and returns it as a
 * string. Write sends each property through Line, which ends it with CRLF and folds long lines.
 * Text values pass through Escape first.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalteRio.Bookings;

public static class BookingCalendarFile
{
    /// <summary>
    /// Backslashes are escaped first so the ones added by the later replacements aren't doubled.
    /// Carriage returns are dropped and null becomes empty.
    /// </summary>
    private static string Escape(string text) => (text ?? "").Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n").Replace(";", "\\;").Replace(",", "\\,");

    private static void Line(StringBuilder output, string text)
    {
        var count = 0;
        for (var index = 0; index < text.Length; index++)
        {
            // A surrogate pair is one step, so a fold never splits it; index++ skips its low half.
            var step = char.IsHighSurrogate(text[index]) && index + 1 < text.Length ? text.Substring(index++, 2) : text[index].ToString();
            var bytes = Encoding.UTF8.GetByteCount(step);
            // The limit counts UTF-8 bytes. Past 74 bytes a CRLF and a space start a continuation,
            // and that space counts as its first byte.
            if (count + bytes > 74)
            {
                output.Append("\r\n ");
                count = 1;
            }
            output.Append(step);
            count += bytes;
        }
        output.Append("\r\n");
    }

    public static string Write(Appointment a, string shop, string description, string location, string url)
    {
        var text = new StringBuilder();
        Line(text, "BEGIN:VCALENDAR");
        Line(text, "VERSION:2.0");
        Line(text, "PRODID:-//Bookings//Visit//EN");
        Line(text, "BEGIN:VEVENT");
        Line(text, "UID:" + Escape(a.Id) + "@bookings.local");
        Line(text, "SEQUENCE:" + a.V.ToString(CultureInfo.InvariantCulture));
        Line(text, "DTSTAMP:" + a.Changed.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        Line(text, "DTSTART:" + a.Start.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        Line(text, "DTEND:" + a.End.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        Line(text, "SUMMARY:" + Escape(shop));
        Line(text, "DESCRIPTION:" + Escape(description));
        Line(text, "LOCATION:" + Escape(location));
        Line(text, "URL:" + Escape(url));
        Line(text, "STATUS:" + (a.Status == "cancelled" ? "CANCELLED" : "CONFIRMED"));
        Line(text, "END:VEVENT");
        Line(text, "END:VCALENDAR");
        return text.ToString();
    }
}
