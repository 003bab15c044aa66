/*
 * Declares the ports that the booking code calls for brand, branches, staff, checkout receipts,
 * customers, documents, spreadsheet import, products, deposits, table links, webhook delivery and
 * message links. Most calls take a tenant string first, so reads and writes are scoped per tenant.
 * The import, webhook and message-link calls take no tenant.
 */
namespace ZalteRio.Bookings.Ports {
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public interface IBookingStorefront {
        Task<BookingBrand> Read(string tenant);
    }

    public interface IBookingBranches {
        Task<List<BookingBranch>> List(string tenant);
    }

    public interface IBookingPeople {
        Task<List<BookingPerson>> List(string tenant);
    }

    public interface IBookingCheckout {
        Task<bool> VerifyReceipt(string tenant, BookingCart cart, string receipt);
    }

  public interface IBookingCustomers {
        /// <summary>
        /// Customers are referred to by string ids. Read takes one such id.
        /// </summary>
        Task<string> FindByPhone(string tenant, string phone);
      Task<string> FindOrCreate(string tenant, BookingCustomer customer);
    Task<BookingCustomer> Read(string tenant, string id);
    }

    public interface IBookingDocuments {
        bool Enabled(string tenant);
        /// <summary>
        /// Enabled is a plain synchronous per-tenant check. Put hands back a string, and Read and
        /// Delete each take a document string.
        /// </summary>
        Task<string> Put(string tenant, string customer, string appointment, string mime, byte[] bytes);
    Task<byte[]> Read(string tenant, string document);
        Task Delete(string tenant, string document);
    }

    public interface IBookingImport {
        BookingImportSheet Read(byte[] bytes, string name, int sheet);
    }

    public interface IBookingProducts {
        Task<BookingProduct> Read(string tenant, string id);
        /// <summary>
        /// Prices and amounts here are long integers.
        /// </summary>
        Task<string> Create(string tenant, string name, long price);
    }

    public interface IBookingDeposits {
    /// <summary>
    /// Take, Refund and Keep each take an operation string and return the deposit document. Applied
    /// returns only a bool.
    /// </summary>
    Task<BookingDepositDocument> Take(string tenant, string appointment, string customer,
          long amount, string method, string operation);
    Task<BookingDepositDocument> Refund(string tenant, string deposit, long amount,
        string reason, string operation);
        Task<BookingDepositDocument> Keep(string tenant, string deposit, long amount,
            string reason, string operation);
    Task<bool> Applied(string tenant, string deposit, string receipt, long amount, string operation);
    }

    public interface IBookingTables {
    Task<string> OrderLink(string tenant, string branch, string spotId);
  }

  public interface IBookingWebhookTransport {
        /// <summary>
        /// The signature and eventId travel beside the body, and the result is a bare bool.
        /// </summary>
        Task<bool> Send(string url, string body, string signature, string eventId);
    }

  public interface IBookingMessageLinks {
    string WhatsApp(string country, string phone, string text);
    }
}
