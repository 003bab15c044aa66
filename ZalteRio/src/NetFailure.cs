namespace ZalteRio {
    // Which part of the path to the peer actually failed.
    public enum NetFailure {
        /// <summary>
        /// None is 0, which is the default of an unset NetFailure field.
        /// </summary>
        None,
        NoNetwork,
        NameResolution,
        Connect,
        Timeout,
        Secure,
        Other
    }
}
