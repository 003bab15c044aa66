/*
 * Turns the outcome of catalog requests into CatalogAnswer values that carry a state, the HTTP
 * status, a short code and retry hints. Kind sorts a WebExceptionStatus into a NetFailure,
 * FromFailure and FromCheck grade a reachability probe, and FromHttp grades a full response by the
 * reason or error field in its body. GetWithRetry wraps a caller's request: when the answer is
 * NoUpload while sharing, it runs the upload once and repeats the request once. Key, DetailArg and
 * Message then turn an answer into localized text.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace ZalteRio {
    public sealed class CatalogAnswer {
        public CatalogState State;
        public int Status;
        public int RetryAfter;
        public NetFailure Failure;
        public string Code = "";
        public string Detail = "";

        public bool Ok { get { return State == CatalogState.Ok; } }

        /// <summary>
        /// Network-side and transient states are retryable; Busy is retryable only while RetryAfter
        /// stays below the WaitsADay threshold, so Busy with RetryAfter 3600 is not.
        /// </summary>
        public bool CanRetry {
            get { return State == CatalogState.Offline || State == CatalogState.Unreachable ||
                         State == CatalogState.NotReady || State == CatalogState.UploadFailed ||
                         (State == CatalogState.Busy && !WaitsADay); }
        }

        /// <summary>
        /// The same threshold picks catr_busy_day over catr_busy in Key.
        /// </summary>
        public bool WaitsADay { get { return RetryAfter >= 3600; } }

        /// <summary>
        /// Ok, Cancelled and any other state not listed yield the empty string, which makes both
        /// Message overloads return empty.
        /// </summary>
        public string Key {
            get {
                switch (State) {
                    case CatalogState.Offline:         return "catr_offline";
                    case CatalogState.Unreachable:     return "catr_unreachable";
                    case CatalogState.NotApproved:     return "catr_approval";
                    case CatalogState.TrialEnded:      return "catr_trial_ended";
                    case CatalogState.Blocked:         return "catr_blocked";
                    case CatalogState.BadCode:         return "catr_bad_code";
                    case CatalogState.TrialNewCap:     return "catr_trial_new_cap";
                    case CatalogState.TrialRate:       return "catr_trial_rate";
                    case CatalogState.Busy:            return WaitsADay ? "catr_busy_day" : "catr_busy";
                    case CatalogState.NoUpload:        return "catr_no_upload";
                    case CatalogState.NoUploadAfterRetry: return "catr_share_after";
                    case CatalogState.UploadFailed:    return "catr_upload_failed";
                    case CatalogState.NotReady:        return "catr_not_ready";
                    case CatalogState.Unknown:         return "catr_unknown";
                    default:                           return "";
                }
            }
        }

        /// <summary>
        /// Third message argument: the raw Code for Unknown, RetryAfter rounded up to whole
        /// sixtieths for Busy, otherwise Detail. Example: RetryAfter 90 gives (90+59)/60 = 2;
        /// RetryAfter 0 gives 0, raised to 1.
        /// </summary>
        public string DetailArg {
            get {
                if (State == CatalogState.Unknown) return Code;
                if (State == CatalogState.Busy) return Math.Max(1, (RetryAfter + 59) / 60).ToString(Fmt.Inv);
                return Detail;
            }
        }

        /// <summary>
        /// Arguments go to L.T in a fixed order: whatsApp, machineCode, then DetailArg; null inputs
        /// become empty strings before Fmt.Ltr.
        /// </summary>
        public string Message(string whatsApp, string machineCode) {
            string k = Key;
            return k.Length == 0 ? "" : L.T(k, Fmt.Ltr(whatsApp ?? ""), Fmt.Ltr(machineCode ?? ""), DetailArg);
        }

        /// <summary>
        /// Same as the other overload, but it looks the key up in the given LocaleStrings instead
        /// of L.
        /// </summary>
        public string Message(LocaleStrings s, string whatsApp, string machineCode) {
            string k = Key;
            return k.Length == 0 ? "" : s.T(k, Fmt.Ltr(whatsApp ?? ""), Fmt.Ltr(machineCode ?? ""), DetailArg);
        }

        /// <summary>
        /// Status, code and failure each appear only when set, e.g. Busy HTTP 429 rate limited.
        /// </summary>
        public override string ToString() {
            return State + (Status > 0 ? " HTTP " + Status.ToString(Fmt.Inv) : "") +
                   (Code.Length > 0 ? " " + Code : "") +
                   (Failure != default(NetFailure) ? " " + Failure : "");
        }

        public static CatalogAnswer Of(CatalogState s) { return new CatalogAnswer { State = s }; }
    }

    public static class CatalogReach {

        /// <summary>
        /// Reports success as its result and an error text through the out parameter; GetWithRetry
        /// also turns any exception it throws into a failure.
        /// </summary>
        public delegate bool UploadFn(out string error);

        public const int CheckTimeoutMs = 6000;

        /// <summary>
        /// Every key that CatalogAnswer.Key can return, plus three keys for checking, try-again and
        /// cancelling text that Key itself does not return.
        /// </summary>
        public static readonly string[] MessageKeys = {
            "catr_offline","catr_unreachable","catr_approval","catr_trial_ended","catr_blocked",
            "catr_bad_code","catr_trial_new_cap","catr_trial_rate","catr_busy","catr_busy_day",
            "catr_no_upload","catr_share_after","catr_upload_failed","catr_not_ready","catr_unknown",
            "catr_checking","catr_try_again","catr_cancelling"
        };

        /// <summary>
        /// Each takes only the first occurrence of its field and captures up to the next double
        /// quote.
        /// </summary>
        private static readonly Regex ErrorRx  = new Regex("\"error\"\\s*:\\s*\"([^\"]*)\"");
        private static readonly Regex ReasonRx = new Regex("\"reason\"\\s*:\\s*\"([^\"]*)\"");

        public static string CheckUrl(string apiUrl) {
            Uri u;
            return Uri.TryCreate(apiUrl ?? "", UriKind.Absolute, out u) ? u.GetLeftPart(UriPartial.Authority) + "/" : "";
        }

        /// <summary>
        /// Statuses not listed here become Other.
        /// </summary>
        public static NetFailure Kind(WebExceptionStatus s) {
            switch (s) {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return NetFailure.NameResolution;
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    return NetFailure.Connect;
                case WebExceptionStatus.Timeout:
                    return NetFailure.Timeout;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return NetFailure.Secure;
                default:
                    return NetFailure.Other;
            }
        }

        /// <summary>
        /// Offline wins when the failure is NoNetwork, the network is down, or osInternet is false;
        /// a name-resolution failure is also Offline unless osInternet is true, so null counts as
        /// no. Anything else is Unreachable. Code holds the failure name.
        /// </summary>
        public static CatalogAnswer FromFailure(NetFailure f, bool networkUp, bool? osInternet) {
            var a = new CatalogAnswer { Failure = f, Code = f.ToString() };
            if (f == NetFailure.NoNetwork || !networkUp || osInternet == false) a.State = CatalogState.Offline;
            else if (f == NetFailure.NameResolution && !(osInternet ?? false)) a.State = CatalogState.Offline;
            else a.State = CatalogState.Unreachable;
            return a;
        }

        /// <summary>
        /// Status 0 or below means no HTTP reply and is graded as a network failure, with an unset
        /// failure replaced by Other so it still shows in Code; 5xx is Unreachable; any other
        /// status, 4xx included, counts as Ok.
        /// </summary>
        public static CatalogAnswer FromCheck(int status, NetFailure f, bool networkUp, bool? osInternet) {
            if (status <= 0) return FromFailure(f == default(NetFailure) ? NetFailure.Other : f, networkUp, osInternet);
            if (status >= 500) return new CatalogAnswer { State = CatalogState.Unreachable, Status = status,
                                                          Code = "HTTP " + status.ToString(Fmt.Inv) };
            return CatalogAnswer.Of(CatalogState.Ok);
        }

        private static string Field(Regex rx, string body) {
            Match m = rx.Match(body ?? "");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Only 200 is Ok; a negative RetryAfter is clamped to 0.
        /// </summary>
        public static CatalogAnswer FromHttp(int status, string body, int retryAfter) {
            var a = new CatalogAnswer { Status = status, RetryAfter = Math.Max(0, retryAfter) };
            if (status == 200) { a.State = CatalogState.Ok; return a; }

            string reason = Field(ReasonRx, body).Trim();
            string err    = Field(ErrorRx, body).Trim();
            // Reason is preferred over error; the chosen text drives both Code and the state.
            string what   = reason.Length > 0 ? reason : err;
            // A reason of 1 to 40 characters is kept as is; otherwise Code becomes HTTP plus the
            // status and up to 40 characters of the text, e.g. no reason with 502 gives HTTP 502.
            a.Code = (what.Length > 0 && what.Length <= 40) ? what
                   : "HTTP " + status.ToString(Fmt.Inv) + (what.Length > 0 ? " " + what.Substring(0, Math.Min(40, what.Length)) : "");

            // Exact, case-sensitive matches that return before the status fallback, so share with
            // 403 is NoUpload, but share with 500 is Unknown rather than Unreachable.
            switch (what) {
                case "approval":      a.State = CatalogState.NotApproved;  return a;
                case "trial_ended":   a.State = CatalogState.TrialEnded;   return a;
                case "blocked":       a.State = CatalogState.Blocked;      return a;
                case "trial_new_cap": a.State = CatalogState.TrialNewCap;  return a;
                case "trial_rate":    a.State = CatalogState.TrialRate;    return a;
                case "share":         a.State = status == 403 ? CatalogState.NoUpload : CatalogState.Unknown;  return a;
                case "code":          a.State = status == 400 ? CatalogState.BadCode : CatalogState.Unknown;   return a;
                case "rate limited":  a.State = status == 429 ? CatalogState.Busy : CatalogState.Unknown;      return a;
                case "catalog":
                case "pack":
                    a.State = (status == 404 || status == 503) ? CatalogState.NotReady : CatalogState.Unknown;
                    return a;
            }

            // Reached only for empty or unrecognised reasons; a 429 without a known reason is
            // still Busy.
            if (status >= 500 || status == 0) a.State = CatalogState.Unreachable;
            else if (status == 429)           a.State = CatalogState.Busy;
            else                              a.State = CatalogState.Unknown;
            return a;
        }

        /// <summary>
        /// Runs get once; only a NoUpload answer while sharing with an upload callback leads to one
        /// upload and one more get.
        /// </summary>
        public static CatalogAnswer GetWithRetry(Func<CatalogAnswer> get, bool sharing, UploadFn upload,
                                                 Func<bool> cancelled, Action<string> stage) {
            CatalogAnswer a = get();
            if (a.State != CatalogState.NoUpload || !sharing || upload == null) return a;
            // Cancellation is checked both before and after the upload, so a cancel during the
            // upload stops the second request.
            if (cancelled != null && cancelled()) return CatalogAnswer.Of(CatalogState.Cancelled);
            if (stage != null) stage("uploading");
            string err;
            bool ok;
            try { ok = upload(out err); }
            catch (Exception e) { ok = false; err = e.Message; }
            if (cancelled != null && cancelled()) return CatalogAnswer.Of(CatalogState.Cancelled);
            if (!ok) return new CatalogAnswer { State = CatalogState.UploadFailed, Detail = err ?? "", Code = "upload" };
            if (stage != null) stage("retrying");
            CatalogAnswer b = get();
            // A second NoUpload is renamed so the caller shows the share-after message rather than
            // uploading again.
            if (b.State == CatalogState.NoUpload) b.State = CatalogState.NoUploadAfterRetry;
            return b;
        }
    }
}
