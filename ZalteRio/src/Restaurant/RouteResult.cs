/*
 * Holds how one service event is routed: a mode that starts as the exception mode, plus recipient
 * strings callers fill in.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio.Restaurant {
    // How a service event reaches its recipients.
    public sealed class RouteResult {
        public const string Assigned = "assigned", AllOnDuty = "all_on_duty", Exception = "exception";
        public string Mode = Exception;
        public readonly List<string> Recipients = new List<string>();
    }
}
