using System;
using System.Collections.Generic;

namespace ZalteRio.Devices
{
    /// <summary>
    /// One HTTP request and, once an IHttpLink has sent it, the answer: status, headers and
    /// body are filled in on the same object.
    /// </summary>
    public sealed class HttpExchange
    {
        public string Method = "GET";
        public string Path = "/";
        public string Body = "";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int Status;
        // Header names are matched without regard to case, as HTTP has them.
        public readonly Dictionary<string, string> ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ResponseBody = "";
    }
}
