/*
 * Declares suite-wide, tenant-scoped ports: ledger posting and reversal, a party ledger with
 * balance, charge and settle operations, staff availability windows, and templated notifications.
 */
namespace ZalteRio.Suite {
  using System;
  using System.Collections.Generic;
  using System.Threading.Tasks;

  public interface ILedgerPosting {
    /// <summary>
    /// Enabled is synchronous, unlike the awaited calls around it.
    /// </summary>
    bool Enabled(string tenant);
    Task Post(PostingRequest request);
    /// <summary>
    /// Reverse identifies what to undo by source and sourceRef rather than by an id.
    /// </summary>
    Task Reverse(string tenant, string source, string sourceRef, string reason);
  }

  public interface IPartyLedger {
    /// <summary>
    /// Balance and amounts are long. Charge and Settle also take a source, a sourceRef and a
    /// timestamp, and Settle adds a method.
    /// </summary>
    Task<long> Balance(string tenant, string partyKind, string partyId);
    Task Charge(string tenant, string partyKind, string partyId, long amount, string source,
      string sourceRef, DateTimeOffset at, string memo);
    Task Settle(string tenant, string partyKind, string partyId, long amount, string method,
      string source, string sourceRef, DateTimeOffset at, string memo);
  }

  public interface IStaffAvailability {
    bool Enabled(string tenant);
    Task<List<StaffWindow>> Windows(string tenant, string branch, string staffId,
      DateTimeOffset from, DateTimeOffset to);
  }

  public interface ISuiteNotifier {
    /// <summary>
    /// Values fill the template named by templateKey, and linkPath travels with the message.
    /// </summary>
    Task Send(string tenant, string audienceKind, string audienceId, string templateKey,
      Dictionary<string, string> values, string linkPath);
  }
}
