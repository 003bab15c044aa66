namespace ZalteRio {
  public static class ProcEvents {
    /// <summary>
    /// Holds procurement string constants: lifecycle event names and keys for the plan, feature
    /// switch, rights and alerts. It also holds integer caps on lines, text, budgets and approvers.
    /// </summary>
    public const string Raised = "raised";
    public const string Edited = "edited";
    public const string Sent = "sent";
    /// <summary>
    /// The stored value "auto" differs from the member name AutoApproved, so comparisons must use
    /// the constant rather than the name.
    /// </summary>
    public const string AutoApproved = "auto";
    public const string Approved = "approved";
    public const string Returned = "returned";
    public const string Rejected = "rejected";
    public const string Withdrawn = "withdrawn";
    public const string Ordered = "ordered";
    public const string Recorded = "recorded";
    public const string Rematched = "rematched";
    public const string Accepted = "accepted";
    /// <summary>
    /// These two values are snake_case, unlike the single-word values above.
    /// </summary>
    public const string CreditAsked = "credit_asked";
    public const string GoodsReturned = "goods_returned";
    public const string Posted = "posted";
  }

  public static class ProcKeys {
    /// <summary>
    /// The plan value "procurement" is spelled out, while the switch and rights use the "feat_proc"
    /// and "proc_" forms.
    /// </summary>
    public const string Plan = "procurement";
    public const string Switch = "feat_proc";
    public const string RightRequest = "proc_request";
    public const string RightApprove = "proc_approve";
    public const string RightMatch = "proc_match";
    public const string AlertApproval = "proc_approval";
    public const string AlertException = "proc_exception";
    public const string AlertLate = "proc_late";
    /// <summary>
    /// The caps are plain ints: 100 lines, 300 text, 60 budgets and 20 approvers.
    /// </summary>
    public const int MaxLines = 100;
    public const int MaxText = 300;
    public const int MaxBudgets = 60;
    public const int MaxApprovers = 20;
  }
}
