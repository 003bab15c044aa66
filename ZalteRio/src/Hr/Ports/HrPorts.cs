/*
 * Declares the ports that HR code uses for branches and opening hours, staff files, ledger and
 * expense posting, notifications, people and logins, and sales figures. It also declares two small
 * data classes. None of these calls take a tenant.
 */
namespace ZalteRio.Hr.Ports {
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;

  public interface IHrBranches {
    Task<Dictionary<string, string>> Branches();
    /// <summary>
    /// Zone, OpenMinute and CloseMinute are plain properties, so they can be read without awaiting
    /// anything.
    /// </summary>
    TimeZoneInfo Zone { get; }
    int OpenMinute { get; }
    int CloseMinute { get; }
  }

  public interface IHrFiles {
    /// <summary>
    /// Put returns a string. Get and Remove take a doc and an id.
    /// </summary>
    Task<string> Put(string doc, byte[] plain, string contentType);
    Task<byte[]> Get(string doc, string id);
    Task<bool> Remove(string doc, string id);
    long MaxBytes { get; }
  }

  public interface IHrMoney {
    Task<string> PostLedger(StaffEntry e, string byUser, string byName);
    /// <summary>
    /// The expense amount is a long. Both posting calls return a string and record who acted, by id
    /// and by name.
    /// </summary>
    Task<string> PostExpense(string branch, DateTime day, long amount, string category,
      string note, string byUser, string byName);
  }

  public interface IHrNotify {
    Task<bool> Send(string channel, string to, string subject, string text, string locale);
    Task Raise(OwnEvent e);
  }

  public interface IHrPeople {
    Task<List<StaffMember>> People();
    Task<Dictionary<string, HrLogin>> Logins();
    /// <summary>
    /// Revoke returns a list of strings rather than a single result.
    /// </summary>
    Task<List<string>> Revoke(string staffId, string what);
  }

  public interface IHrSales {
    Task<List<HrSalesHour>> ByHour(string branch, DateTime from, DateTime to);
    /// <summary>
    /// ByDay keys its results by DateTime, and ByCashier keys them by a string.
    /// </summary>
    Task<Dictionary<DateTime, HrSalesHour>> ByDay(string branch, DateTime from, DateTime to);
    Task<Dictionary<string, CashierHours>> ByCashier(string branch, DateTime from, DateTime to);
    Task<HashSet<string>> SellingToday(string branch, DateTime day);
  }

  // One sign-in the host keeps for a person, as IHrPeople.Logins hands them over.
  public sealed class HrLogin {
  }

  // What one hour of one day took.
  public sealed class HrSalesHour {
    public DateTime Day;
    public int Hour;
    /// <summary>
    /// Day and Hour together identify the slot that Sales belongs to.
    /// </summary>
    public long Sales;
  }
}
