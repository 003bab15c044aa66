/*
 * Converts the credit book to and from lines of JSON text, each tagged by a rec field. It also
 * runs the daily reminder pass over computed accounts. Parse builds a RemDeskBook from those
 * lines, where a later profile or queue line for the same key replaces an earlier one and notes
 * pile up in file order. Pass reads that book and the accounts and returns a RemDeskPass of new
 * queue entries, changed profiles and notes, without changing the book. Report counts sent entries
 * and promise notes from the same book, and the writers stamp the same rec tags that Parse
 * dispatches on.
 */
using System;
using System.Collections.Generic;

// The on-disk shape of the credit book, one JSON record per line, as pure text
// in both directions.
namespace ZalteRio {
    // Lines are named records of three kinds: profiles, queue entries and notes.
    // Lines of any other kind are skipped.
    public static class RemFile {
        public const string FileName = "credit-book.tsv";
        /// <summary>
        /// The rec tags: each writer stamps one onto its line, and Parse picks the record kind by
        /// comparing against these.
        /// </summary>
        public const string RecProfile = "profile";
        public const string RecQueue = "queue";
        public const string RecNote = "note";

        /// <summary>
        /// Values of a note's kind field; Pass writes promise_kept and promise_broken itself, and
        /// Report counts promise, promise_kept and promise_broken.
        /// </summary>
        public const string NoteText = "note";
        public const string NotePromise = "promise";
        public const string NotePromiseKept = "promise_kept";
        public const string NotePromiseBroken = "promise_broken";
        public const string NoteReminder = "reminder";
        public const string NoteSnooze = "snooze";
        public const string NoteSkip = "skip";
        public const string NoteLimit = "limit";
        public const string NoteOptOut = "opt_out";

        /// <summary>
        /// Each writer returns one whole line ending in CRLF; Parse trims that ending off again
        /// when it reads the line back.
        /// </summary>
        public static string ProfileLine(RemProfile p) {
            JsonObj o = p.ToJson();
            o.Set("rec", RecProfile);
            return JsonText.Write(o) + "\r\n";
        }

        public static string QueueLine(RemQueueEntry e) {
            JsonObj o = e.ToJson();
            o.Set("rec", RecQueue);
            return JsonText.Write(o) + "\r\n";
        }

        /// <summary>
        /// Writes the same eight fields that Parse reads back for a note, under a literal tag equal
        /// to RecNote.
        /// </summary>
        public static string NoteLine(RemNote n) {
            return JsonText.Write(JsonText.Obj()
                .Set("rec", "note").Set("cid", n.Customer).Set("at", n.At)
                .Set("kind", n.Kind).Set("text", n.Text).Set("by", n.By)
                .Set("day", n.Day).Set("amount", n.Amount)) + "\r\n";
        }

        // One queue entry per day, customer and channel.
        public static string EntryId(string day, string cid, string channel) {
            // Pass looks this id up to tell whether today's WhatsApp entry already exists; for
            // example day D, customer c7 and channel whatsapp give D.c7.whatsapp.
            return day + "." + cid + "." + channel;
        }

        // Never null: a missing source gives an empty book. Rows that are not
        // valid JSON are skipped; rec names decide meaning.
        public static RemDeskBook Parse(IEnumerable<string> lines) {
            RemDeskBook book = new RemDeskBook();
            if (lines == null) return book;
            foreach (string raw in lines) {
                // Whitespace is trimmed first and then byte-order marks, so a BOM at the start of
                // a line does not stop it from matching '{'.
                string line = (raw ?? "").Trim().Trim('\uFEFF');
                if (line.Length == 0 || line[0] != '{') continue;
                object o;
                // Only FormatException and ArgumentException from the parser count as a bad line;
                // any other exception leaves Parse.
                try { o = JsonText.Parse(line); } catch (FormatException) { continue; } catch (ArgumentException) { continue; }
                if (o == null) continue;
                // A record with a missing or unknown rec falls through every branch below and is
                // dropped.
                string rec = JsonText.Str(o, "rec");
                if (rec == RecProfile) {
                    string cid = JsonText.Str(o, "cid");
                    // A later profile line with the same cid replaces the earlier one.
                    if (cid.Length > 0) book.PutProfile(RemProfile.FromJson(o, cid));
                } else if (rec == RecQueue) {
                    RemQueueEntry e = RemQueueEntry.FromJson(o);
                    // PutEntry keeps the position of the first line with an id but the content of
                    // the last, so Queue order is first-seen order.
                    if (e != null && e.Id.Length > 0) book.PutEntry(e);
                } else if (rec == RecNote) {
                    RemNote n = new RemNote {
                        Customer = JsonText.Str(o, "cid"), At = JsonText.Str(o, "at"),
                        Kind = JsonText.Str(o, "kind"), Text = JsonText.Str(o, "text"),
                        By = JsonText.Str(o, "by"), Day = JsonText.Str(o, "day"),
                        Amount = JsonText.Long(o, "amount")
                    };
                    // Notes are appended in file order, which NotesOf relies on to break ties
                    // between equal stamps.
                    if (n.Customer.Length > 0 && n.Kind.Length > 0) book.Notes.Add(n);
                }
            }
            return book;
        }

        // One PASS. Everything it decides is returned; nothing is sent from here.
        public static RemDeskPass Pass(RemDeskBook book, IEnumerable<RemAccount> accounts,
            RemSettings s, CountryPack country, DateTime today, string shopLang,
            bool force, string at) {
            RemDeskPass pass = new RemDeskPass();
            // Why says why a pass did nothing: rem_off when there is no book, no settings or
            // reminders are off, and auto_off when automatic runs are off and the call is not
            // forced.
            if (book == null || s == null || !s.On) { pass.Why = RemKeys.ErrOff; return pass; }
            if (!s.Auto && !force) { pass.Why = "auto_off"; return pass; }
            bool wentAuto = s.Auto;
            // s.Auto is set to true for the whole pass and restored in the finally block, even if
            // something throws, so the caller's settings object ends as it began.
            s.Auto = true;
            try {
                // One reminder in flight per customer: a second attempt inside the
                // fortnight piles a new note onto an answer nobody has given yet.
                string day = Fmt.Date(today.Date);
                var open = new HashSet<string>(StringComparer.Ordinal);
                // Customers with an Open entry dated fourteen days ago or later; dates are
                // compared as ordinal strings from Fmt.Date, the same test ToSend uses.
                foreach (RemQueueEntry e in book.Queue) if (e.State == RemKeys.Open && string.CompareOrdinal(e.Day, Fmt.Date(today.Date.AddDays(-14))) >= 0) open.Add(e.Customer);

            if (accounts != null) foreach (RemAccount a in accounts) {
                if (a == null || a.Owed <= 0) continue;
                // Profile hands back a copy or a fresh record, so Tidy may change it freely; those
                // changes reach the caller only through Changed.
                RemProfile p = book.Profile(a.Customer);
                bool wasTerms = p.HasPromise;
                bool tidy = RemRules.Tidy(a, p, today);
                // A promise that is present before Tidy and gone after it is recorded as kept.
                if (wasTerms && !p.HasPromise)
                    pass.Notes.Add(new RemNote { Customer = a.Customer, At = at, Kind = RemFile.NotePromiseKept, By = "auto" });
                // A null result means nothing is due today; any other result counts toward Due
                // whether or not an entry ends up queued.
                RemDue due = RemRules.Due(a, p, s, today);
                if (due != null) {
                    pass.Due++;
                    bool whatsApp = false;
                    // Only WhatsApp is queued; an account whose channels leave it out counts as
                    // NoChannel.
                    foreach (string rc in RemRules.Channels(p, a.Phone, s, country))
                        if (rc == RemKeys.ChWhatsApp) whatsApp = true;
                    if (!whatsApp) {
                        pass.NoChannel++;
                    } else {
            if (open.Contains(a.Customer)) pass.Skipped++;
                        else {
                string id = EntryId(day, a.Customer, RemKeys.ChWhatsApp);
                // An entry with today's id in any state also blocks a new one, so a second pass on
                // the same day adds nothing for that customer.
                if (book.Entry(id) != null) pass.Skipped++; else {
                        // The language falls back from the profile to the settings to the shop's,
                        // and is then canonicalised.
                        string lang = L.Canonical(p.Lang.Length > 0 ? p.Lang : (s.Lang.Length > 0 ? s.Lang : shopLang));
                        pass.Added.Add(new RemQueueEntry { Id = id, Day = day, Customer = a.Customer,
                            Name = a.Name, Phone = a.Phone, Channel = RemKeys.ChWhatsApp, Tone = due.Tone,
                            Stage = due.Stage, Lang = lang, Amount = due.Amount,
                            Overdue = a.Overdue, Due = Fmt.Date(due.Due), Broken = due.Broken });
                        // The pass total adds the account's whole Owed, not due.Amount.
                        pass.Amount += a.Owed;
                        if (due.Broken) pass.Notes.Add(new RemNote { Customer = a.Customer, At = at,
                            Kind = RemFile.NotePromiseBroken, By = "auto", Day = p.PromiseDay });
                    }
                }
                    }
                }
                // The profile goes into Changed whenever Tidy reports a change, whether or not a
                // reminder was queued.
                if (tidy) pass.Changed.Add(p);
            }
            return pass;
            } finally { s.Auto = wentAuto; }
        }

        // Reminders sent, and promises made, kept and broken, over a period.
        public static RemReport Report(DateTime from, DateTime to, int days,
            IEnumerable<RemReport.Payment> payments, RemDeskBook book) {
            var sent = new List<RemReport.Sent>();
            int made = 0, kept = 0, broke = 0;
            if (book != null) {
                foreach (RemQueueEntry e in book.Queue) {
                    if (e.State != RemKeys.Sent) continue;
                    DateTimeOffset z;
                    // A sent entry is dated by the calendar day of its At stamp, falling back to
                    // its Day field; an entry with neither readable is left out.
                    DateTime when = Stamps.TryParseIso(e.At, out z) ? z.DateTime.Date : Fmt.ParseDate(e.Day);
                    // Sent entries are not limited to from..to here; all of them are passed to
                    // Build.
                    if (when != DateTime.MinValue) sent.Add(new RemReport.Sent { Customer = e.Customer, Day = when });
                }
                foreach (RemNote n in book.Notes) {
                    DateTime moment = n.Moment;
                    // A note counts only when its stamp's day lies within from..to, both ends
                    // included; a note whose At does not parse is skipped.
                    if (moment == DateTime.MinValue || moment.Date < from.Date || moment.Date > to.Date) continue;
                    if (n.Kind == RemFile.NotePromise) made++;
                    else if (n.Kind == RemFile.NotePromiseKept) kept++;
                    else if (n.Kind == RemFile.NotePromiseBroken) broke++;
                }
            }
            return RemReport.Build(from, to, days, payments, sent, made, kept, broke);
        }
    }
}
