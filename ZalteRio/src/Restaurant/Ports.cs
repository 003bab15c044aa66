/*
 * Holds batch state strings and service source strings. State values are upper case and source
 * values lower case, so a case-sensitive comparison only matches the exact form held here.
 */
namespace ZalteRio.Restaurant {
  public static class BatchStates {
    public const string New = "NEW";
    public const string Prep = "PREP";
    public const string Paused = "PAUSED";
    public const string Done = "DONE";
    public const string Served = "SERVED";
    public const string Cleared = "CLEARED";
    public const string Cancelled = "CANCELLED";
  }
  public static class ServiceSources {
    public const string Waiter = "waiter";
    public const string Qr = "qr";
    public const string Kitchen = "kitchen";
    public const string Cashier = "cashier";
    public const string Till = "till";
    public const string System = "system";
  }
}
