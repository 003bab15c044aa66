/*
 * Holds string keys for the reorder and expiry features: setting keys, plan names, the sell modes
 * for expired stock, rights, approval modes, return choices and note markers.
 */
namespace ZalteRio {
  public static class RstKeys {
    public const string Reorder = "rst_reorder";
    public const string Expiry = "rst_expiry";
    public const string SellExpired = "rst_xp_sell";
    public const string SellBlock = "block";
    /// <summary>
    /// SellApprove and ModeApprove hold the same value, "approve", so the two cannot be told apart
    /// as strings.
    /// </summary>
    public const string SellApprove = "approve";
    public const string SellWarn = "warn";
    public const string PlanReorder = "purchasing";
    public const string PlanExpiry = "lots";
    public const string PlanMarkdown = "promotions";
    // The prefix under which the program files the promotions it works with.
    public const string PromoPrefix = "rstmd-";
    public const string MarkExpiry = "expiry";
    /// <summary>
    /// Right and ApproveRight both hold "inventory", so a check against either accepts the same
    /// right.
    /// </summary>
    public const string Right = "inventory";
    public const string ApproveRight = "inventory";
    public const string ModeApprove = "approve";
    public const string ModeAuto = "auto";
    public const string ReturnCredit = "credit";
    public const string ReturnReplace = "replace";
    public const string ReturnNone = "none";
    /// <summary>
    /// ReturnNote ends with a colon while WriteOffNote does not.
    /// </summary>
    public const string ReturnNote = "rst-return:";
    public const string WriteOffNote = "rst-writeoff";
  }
}
