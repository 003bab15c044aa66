using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace ZalteRio
{
    /// <summary>A queue protector that leaves the data as it is.</summary>
    public sealed class PlainProtector : IQueueProtector
    {
        /// <summary>
        /// The same array is returned, not a copy.
        /// </summary>
        public byte[] Protect(byte[] plain)
        {
            return plain;
        }

        public byte[] Unprotect(byte[] data)
        {
            return data;
        }
    }

    /// <summary>One action answered offline, waiting to be sent. PLAIN data, never
    /// a request object — a command must be able to reach the disk without the
    /// module that built it.</summary>
    public sealed class OfflineCommand
    {
        public const string Sale = "sale";
        public const string Return = "return";
        public const string Void = "void";
        public const string ShiftOpen = "shift_open";
        public const string ShiftCash = "shift_cash";
        public const string ShiftClose = "shift_close";
        public const string Customer = "customer";
        public long Seq;
        public int Attempts;
        public bool NeverSent;
        public int ServerErrors;
        public string Key = "";
        public string Kind = "";
        public string Method = "POST";
        public string Path = "";
        public string Body = "";
        public string At = "";
        public string Provisional = "";
        /// <summary>The command as JSON for the queue file.</summary>
        public JsonObj ToJson()
        {
            // Cashier fields are null-guarded because callers may set them to null; the other
            // string fields are written as they stand.
            return JsonText.Obj()
                .Set("seq", Seq).Set("key", Key).Set("kind", Kind)
                .Set("method", Method).Set("path", Path).Set("body", Body)
                .Set("at", At).Set("provisional", Provisional)
                .Set("receipt", Receipt).Set("note", Note).Set("offline", Offline)
                .Set("attempts", Attempts).Set("cashier", Cashier ?? "")
                .Set("cashier_name", CashierName ?? "")
                .Set("never_sent", NeverSent).Set("server_errors", ServerErrors);
        }

        public static OfflineCommand FromJson(object o)
        {
            return new OfflineCommand
            {
                Seq = JsonText.Long(o, "seq"),
                Key = JsonText.Str(o, "key"),
                Kind = JsonText.Str(o, "kind"),
                Method = JsonText.Str(o, "method", "POST"),
                Path = JsonText.Str(o, "path"),
                Body = JsonText.Str(o, "body"),
                At = JsonText.Str(o, "at"),
                Provisional = JsonText.Str(o, "provisional"),
                Receipt = JsonText.Str(o, "receipt"),
                Note = JsonText.Str(o, "note"),
                Offline = JsonText.Bool(o, "offline", true),
                Attempts = JsonText.Int(o, "attempts", 0),
                Cashier = JsonText.Str(o, "cashier"),
                CashierName = JsonText.Str(o, "cashier_name"),
                NeverSent = JsonText.Bool(o, "never_sent", false),
                ServerErrors = JsonText.Int(o, "server_errors", 0),
            };
        }

        /// <summary>The locally answered receipt as a Sale, or null when there
        /// is none or it cannot be read.</summary>
        public Sale LocalReceipt()
        {
            // A null Receipt would throw here; only the parse is guarded.
            if (Receipt.Length == 0)
            {
                return null;
            }
            try
            {
                return CloudMap.ReceiptToSale(JsonText.Parse(Receipt));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>What a queued command is worth, for the failed-commands
        /// page. A command with neither a receipt nor a known amount counts
        /// as zero.</summary>
        public decimal Amount
        {
            get
            {
                // Any parse failure, and any kind with no money field, yields zero, so the
                // failed-commands page never throws over one bad record.
                try
                {
                    // A stored receipt wins over the body, whatever the kind.
                    if (Receipt.Length > 0)
                    {
                        return Money.FromPiastres(JsonText.Long(JsonText.Parse(Receipt), "total"));
                    }
                    object b = JsonText.Parse(Body);
                    if (Kind == ShiftCash)
                    {
                        return Money.FromPiastres(JsonText.Long(b, "amount"));
                    }
                    if (Kind == ShiftOpen) // starter cash is money the drawer holds
                    {
                        return Money.FromPiastres(JsonText.Long(b, "float"));
                    }
                    if (Kind == ShiftClose)
                    {
                        return Money.FromPiastres(JsonText.Long(b, "counted"));
                    }
                }
                catch (Exception)
                {
                }
                return decimal.Zero;
            }
        }

        /// <summary>Whether this command may have left the machine: answered
        /// online and not known to be unsent, or attempted at least once.</summary>
        public bool MaybeSent
        {
            get
            {
                // This reads as (!Offline && !NeverSent) || Attempts > 0, so any attempt marks the
                // command as possibly sent even if it was answered offline.
                return !Offline && !NeverSent || Attempts > 0;
            }
        }

        public string Receipt = "";
        public string Note = "";
        public bool Offline = true;
        public string Cashier = "";
        public string CashierName = "";
    }

    /// <summary>One command the server has kept, with its final number.</summary>
    public sealed class OfflineDone
    {
        public long Seq;
        public long FinalNo;
        public string Provisional = "";
        public string Kind = "";
        public string Receipt = "";
        public string SyncedAt = "";
    }

    /// <summary>Why one command could not be completed, shown on the
    /// failed-commands page in the cashier's own language.</summary>
    public sealed class OfflineFailed
    {
        public const string SetAside = "server_error";
        public OfflineCommand Command;
        public string Code = "";
        public string Reason = "";
        public string At = "";

        /// <summary>The cashier's own words for the code, else the server's
        /// reason.</summary>
        public string Plain()
        {
            string key = "offline_why_" + Code;
            string line = L.T(key);
            // L.T is taken to return the key itself when no translation exists; in that case, or
            // when the result is empty, the server's reason is used.
            return line != key && line.Length > 0 ? line : (Reason ?? "");
        }
    }

    /// <summary>The provisional number of a queued sale before the server gives
    /// it its real one, written "Letter-Seq" such as A-17.</summary>
    public static class OfflineNumbers
    {
        /// <summary>One letter per device, stable across refreshes: a trailing
        /// number from 1 to 26 in the device's name gives that letter (Till 2
        /// -&gt; B); otherwise a letter derived from the device id.</summary>
        public static string Letter(string deviceName, string deviceId)
        {
            string name = (deviceName ?? "").Trim();
            int end = name.Length;
            int start = end;
            // Only the trailing digits count: "Till 12" gives 12, which is L, and "Till 27" falls
            // to the id hash.
            while (start > 0 && char.IsDigit(name[start - 1]))
            {
                start--;
            }
            int n;
            // NumberStyles.None rejects signs and spaces; a digit run too long for int fails
            // TryParse and falls to the hash.
            if (start < end && int.TryParse(name.Substring(start, end - start),
                    NumberStyles.None, CultureInfo.InvariantCulture, out n)
                && n >= 1 && n <= 26)
            {
                return "" + (char)('A' + n - 1);
            }
            int h = 0;
            string id = deviceId ?? "";
            for (int i = 0; i < id.Length; i++)
            {
                // The mask keeps h non-negative, so h % 26 always yields A through Z; an empty or
                // null id gives A.
                h = (h * 31 + id[i]) & 0x7fffffff;
            }
            return "" + (char)('A' + h % 26);
        }

        public static string Provisional(string letter, long seq)
        {
            // A null letter falls back to A; the invariant culture keeps the digits ASCII so
            // IsProvisional accepts them.
            return (letter ?? "A") + "-" + seq.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A provisional receipt number is "Letter-number" — never a bare
        /// number, which is the SERVER's once it has joined the ledger.</summary>
        public static bool IsProvisional(string s)
        {
            // Only a single letter is accepted before the dash, and at least one digit must
            // follow, so "A-" and "AB-1" are rejected.
            if (s == null || s.Length < 3 || s[1] != '-' || !char.IsLetter(s[0]))
            {
                return false;
            }
            for (int i = 2; i < s.Length; i++)
            {
                // char.IsDigit also accepts non-ASCII Unicode digits.
                if (!char.IsDigit(s[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
