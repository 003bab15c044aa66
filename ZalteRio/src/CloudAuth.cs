using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;

namespace ZalteRio
{
    /// <summary>One request to the cloud.</summary>
    public sealed class CloudRequest
    {
        /// <summary>Marks a request that was never handed to a transport.</summary>
        public bool NeverSent;
        public string Method = "GET";
        public string Path = "";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public int TimeoutMs = 4000;
        public string Url(string apiBase) { return (apiBase ?? "").TrimEnd('/') + Path; }
    }

    /// <summary>What came back off the wire.</summary>
    public sealed class CloudResponse
    {
        public int Status;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";
        public bool Replay
        {
            // Only the exact lowercase value "true" marks a replay; the header name itself is
            // matched case-insensitively.
            get { string v; return Headers.TryGetValue("Idempotent-Replay", out v) && v == "true"; }
        }
    }

    /// <summary>
    /// The cloud's clock, as far as this till needs it: the offset that is
    /// added to the pc's own clock whenever the server's idea of now is wanted.
    /// </summary>
    public static class ServerClock
    {
        /// <summary>
        /// Skews smaller than this are treated as zero in both Learn and Restore.
        /// </summary>
        public const int AdoptSeconds = 60;   // the cloud's own window for a signed request

        static long _offset;                  // server unix minus pc unix, in whole seconds
        static int _learnt;

        /// <summary>Seconds the cloud is ahead of this pc. Zero until learnt.</summary>
        public static long OffsetSeconds { get { return Interlocked.Read(ref _offset); } }

        /// <summary>The server's idea of now, as a unix timestamp.</summary>
        public static long UnixNow(DateTime pcUtc) { return TillSigning.UnixNow(pcUtc) + OffsetSeconds; }

        /// <summary>Forget what was learnt. Use when the pc's own clock has
        /// been set: a stale offset would put every request on the far side
        /// of the window.</summary>
        public static void Reset()
        {
            Interlocked.Exchange(ref _offset, 0);
            Interlocked.Exchange(ref _learnt, 0);
        }
        /// <summary>True once a response's Date header has been learnt from.</summary>
        public static bool Learnt { get { return Interlocked.CompareExchange(ref _learnt, 0, 0) == 1; } }

        /// <summary>
        /// A pc time moved by the learnt offset, for showing to a person. A
        /// till that has learnt nothing keeps its own clock.
        /// </summary>
        public static DateTimeOffset Correct(DateTimeOffset pc)
        {
            long off = OffsetSeconds;
            // An offset of zero is treated as not learnt, and the pc time is returned as is.
            return off == 0 ? pc : pc.AddSeconds(off);
        }

        /// <summary>Seed the offset from a value persisted by the caller. Seeds
        /// only: a learnt value always supersedes, and the same one-minute window
        /// applies.</summary>
        public static void Restore(long seconds)
        {
            // Once a response has been learnt from, a persisted value must not override it.
            if (Learnt) return;
            Interlocked.Exchange(ref _offset, Math.Abs(seconds) >= AdoptSeconds ? seconds : 0);
        }

        /// <summary>
        /// Learn from a response's Date header. Returns true when the stored
        /// offset changed, so the caller knows to persist it.
        ///
        /// A skew under the one-minute window is taken as none at all: inside
        /// it the pc's own clock is good enough.
        /// </summary>
        public static bool Learn(IDictionary<string, string> headers, DateTime pcUtc)
        {
            string v;
            if (headers == null || !headers.TryGetValue("Date", out v) || string.IsNullOrWhiteSpace(v)) return false;
            // The cloud writes the header in UTC; 'r' is the exact format, but a
            // proxy may re-serialise it, so the looser parse is the fallback.
            DateTimeOffset at;
            if (!DateTimeOffset.TryParseExact((v ?? "").Trim(), "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out at) &&
                !DateTimeOffset.TryParse((v ?? "").Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out at)) return false;
            // For example, a Date 90 seconds ahead of the pc gives skew 90 and that is stored; 30
            // seconds ahead stores 0.
            long skew = at.ToUnixTimeSeconds() - TillSigning.UnixNow(pcUtc);
            long offset = Math.Abs(skew) >= AdoptSeconds ? skew : 0;
            // Learnt is set even when the offset stays zero, so a later Restore can no longer seed
            // an old value.
            Interlocked.Exchange(ref _learnt, 1);
            // Exchange returns the previous value, so the result is true only when the stored
            // offset actually changed.
            return Interlocked.Exchange(ref _offset, offset) != offset;
        }

        /// <summary>True when a response is the cloud refusing a request on
        /// clock grounds: a 401 whose error detail says "clock skew".</summary>
        public static bool IsSkewRefusal(CloudResponse r)
        {
            if (r == null || r.Status != 401 || string.IsNullOrEmpty(r.Body)) return false;
            try
            {
                // Any body that is not the expected JSON shape throws or yields another value, and
                // counts as no skew refusal.
                return JsonText.Str(JsonText.Get(JsonText.Get(JsonText.Parse(r.Body), "error"), "detail"), "what") == "clock skew";
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>A request that did not come back at all.</summary>
    public class CloudTransportException : Exception
    {
        public readonly bool Timeout;
        public bool NotSent;
        public CloudTransportException(string message, bool timeout) : base(message) { Timeout = timeout; }
        public CloudTransportException(string message, bool timeout, Exception inner)
            : base(message, inner) { Timeout = timeout; }
    }

    /// <summary>
    /// A request that came back, but not with what was asked for - or not at
    /// all - in terms the till can say to whoever is at it.
    /// </summary>
    public class CloudException : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public readonly string MessageAr;
        public readonly string MessageEn;
        public readonly object Detail;
        public readonly bool Network;
        public readonly bool Timeout;

        public CloudException(int status, string code, string ar, string en, object detail)
            : base(L.IsArabic && !string.IsNullOrEmpty(ar) ? ar : (string.IsNullOrEmpty(en) ? code : en))
        {
            Status = status;
            Code = code ?? "";
            MessageAr = ar ?? "";
            MessageEn = en ?? "";
            Detail = detail;
        }
        /// <summary>
        /// Status 0 together with Network marks a failure where no reply came back at all.
        /// </summary>
        public CloudException(CloudTransportException net) : base(L.T(net.Timeout ? "cloud_net_timeout" : "cloud_net_down"), net)
        {
            Status = 0;
            Code = net.Timeout ? "timeout" : "network";
            Network = true;
            Timeout = net.Timeout;
            MessageAr = net.Timeout ? "الخادم ما ردش في الوقت" : "لا يوجد اتصال بالخادم";
            MessageEn = net.Timeout ? "The server did not answer in time" : "No connection to the server";
        }

        /// <summary>The message in the till's language, or the other one when
        /// that is all there is.</summary>
        public string Text
        {
            get
            {
                if (L.IsArabic) return MessageAr.Length > 0 ? MessageAr : MessageEn;
                return MessageEn.Length > 0 ? MessageEn : MessageAr;
            }
        }

        /// <summary>A value from the error's detail object.</summary>
        public string DetailStr(string key) { return JsonText.Str(Detail, key); }
        public long DetailLong(string key) { return JsonText.Long(Detail, key); }

        /// <summary>Seconds the cloud asked to wait before trying again, from
        /// the Retry-After header.</summary>
        public int RetryAfterSeconds;

        /// <summary>The help page the cloud named in its error, when it named one.</summary>
        public string Help = "";
        /// <summary>Where this kind of problem is written up for staff: the
        /// cloud's own page when it is a help address, otherwise the one known
        /// for the error code.</summary>
        public string HelpUrl
        {
            get
            {
                string h = Help;
                // The cloud's own help link is used only when it passes the help-address check;
                // anything else falls back to the page for the error code.
                return BrandPack.IsHelpErrorUrl(h) ? h.Trim() : BrandPack.HelpErrorUrl(Code);
            }
        }
        /// <summary>True when this was the cloud's failure rather than an
        /// answer about what was asked: a server error, or maintenance.</summary>
        public bool ServerSide { get { return Status >= 500 || Code == "maintenance"; } }

        /// <summary>Build the exception from a response that did not say yes.
        /// Whatever came back that is not shaped like the error envelope still
        /// gives a message from its status.</summary>
        public static CloudException From(CloudResponse r)
        {
            object doc = null;
            try { doc = JsonText.Parse(r.Body); } catch (Exception) { }
            object err = JsonText.Get(doc, "error");
            // A missing code becomes "internal" for 5xx, or "http_" plus the status, such as
            // "http_404".
            string code = JsonText.Str(err, "code", r.Status >= 500 ? "internal" : "http_" + r.Status.ToString(CultureInfo.InvariantCulture));
            string ar = JsonText.Str(err, "message_ar", "");
            string en = JsonText.Str(err, "message_en", "");
            if (en.Length == 0) en = "HTTP " + r.Status.ToString(CultureInfo.InvariantCulture);
            // The Arabic message falls back to the English one, so Text always has something to
            // show.
            if (ar.Length == 0) ar = en;
            var ex = new CloudException(r.Status, code, ar, en, JsonText.Get(err, "detail"));
            ex.Help = JsonText.Str(err, "help", "");
            string ra;
            int secs;
            if (r.Headers != null && r.Headers.TryGetValue("Retry-After", out ra) &&
                int.TryParse((ra ?? "").Trim(), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out secs))
                ex.RetryAfterSeconds = secs;
            return ex;
        }
    }
}
