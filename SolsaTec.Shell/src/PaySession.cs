/*
 * Holds the state of one card checkout in public mutable fields. Stored and Approved are not kept
 * separately; they are worked out on each read from Sale and Attempt.
 */
using System.Collections.Generic;
using ZalteRio;

namespace SolsaTec.Shell;

/// <summary>One card checkout's state.</summary>
public sealed class PaySession
{
    public long AmountMinor;
    public string SaleKey = "";
    public string Key = "";
    public Dictionary<string, object?>? Sale;
    public PaymentAttempt? Attempt;
    public bool Running;
    public bool Kiosk;
    public string Method = "";
    public string ArgsRaw = "";
    public string CartJson = "";
    public string Error = "";
    public string ErrorCode = "";

    public bool Stored => Sale != null;
    /// <summary>
    /// A null Attempt counts as not approved.
    /// </summary>
    public bool Approved => Attempt?.Approved == true;
}
