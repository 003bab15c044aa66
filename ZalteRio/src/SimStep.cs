namespace ZalteRio {
using System.Net.Sockets;

/// <summary>
/// One scripted step every fake hands the program where a real bank's
/// reader would hand it an answer.
/// </summary>
public enum SimStep {
    /// <summary>
    /// Auto is 0, which is the value an unset SimStep field holds.
    /// </summary>
    Auto,
    Approve,
    Decline,
    Cancel,
    Busy,
    Timeout,
    UnknownThenApproved,   // lost connection, then the terminal reports the sale happened
    UnknownThenNotFound,   // lost connection, nothing the terminal knows about
    UnknownNoStatus,       // lost connection, and the terminal would not answer at all
    Throw,
    ApprovePartial,
    Fail
    }
}
