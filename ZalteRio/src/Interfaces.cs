/*
 * Declares the contracts that the application talks to instead of concrete services: card
 * terminals and a terminal gateway, a clock, the cloud API and its transport, local data stores
 * for products, import, lots and journals, feature gates, an install id store and machine identity
 * readings. ICardTerminal works on one terminal, while IKashierTerminalGateway takes the terminal
 * id on each call. Store interfaces keep data in lists that are changed in memory and written out
 * through their Save methods.
 */
using System;
using System.Collections.Generic;

namespace ZalteRio
{
    public interface ICardTerminal
    {
        string Id { get; }
        TerminalCaps Caps { get; }
        PaymentResult Sale(PaymentRequest r);
        PaymentResult Refund(PaymentRequest r);
        PaymentResult Void(PaymentRequest r);
        /// <summary>
        /// Status and Cancel take the key of an earlier request rather than a full request.
        /// </summary>
        PaymentResult Status(string key);
        void Cancel(string key);
        TerminalHealth Probe();
    }

    public interface IClock
    {
        /// <summary>
        /// Local and UTC times are separate members, so callers pick the zone explicitly and tests
        /// can fix both.
        /// </summary>
        DateTime Now { get; }
        DateTime UtcNow { get; }
        DateTime Today { get; }
        DateTimeOffset NowOffset { get; }
    }

    public interface ICloudApi
    {
        /// <summary>
        /// Session is settable, so a caller can set or clear it directly as well as through Login
        /// and Logout.
        /// </summary>
        string Session { get; set; }
        bool Health();
        CloudLogin Login(string user, string password, string card);
        void Logout();
        string Approve(string user, string password, string card, string right);
        CloudBundle Bundle();
        /// <summary>
        /// Changes takes a numeric position and returns what came after it.
        /// </summary>
        CloudChanges Changes(long after);
        CloudSaleResult Sell(Sale sale, string shift);
        CloudSaleResult Return(long refNo, List<SaleLine> lines, string tender, string shift);
        CloudSaleResult Void(long no, string reason);
        Dictionary<string, object> SaleByNo(long no);
        Dictionary<string, object> SaleByNumber(string number);
        /// <summary>
        /// Sales is paged: a cursor and a limit are passed in with the date range.
        /// </summary>
        CloudSales Sales(DateTime from, DateTime to, string cursor, int limit);
        Customer CustomerCreate(string name, string phone, string note, string taxNo, bool wholesale);
        decimal Payment(string cid, decimal amount, string note);
        CloudStatement Statement(string cid);
        CloudShift ShiftOpen(decimal floatAmount);
        CloudShift ShiftGet(string id);
        Dictionary<string, object> ShiftCash(string id, bool cashIn, decimal amount, string note);
        CloudShift ShiftClose(string id, decimal counted);
        Dictionary<string, object> ProductCreate(Dictionary<string, object> product);
        Dictionary<string, object> ProductUpdate(string pid, Dictionary<string, object> product);
        void ProductDelete(string pid);
        Dictionary<string, object> ProductPicture(string pid, byte[] picture, string contentType);
        Dictionary<string, object> ProductPictureDelete(string pid);
        List<object> Categories();
        void PutCategories(List<object> list);
        Dictionary<string, object> SettingsPatch(Dictionary<string, object> kv);
        Dictionary<string, object> Dashboard(string day);
    }

    public interface ICloudTransport
    {
        CloudResponse Send(string apiBase, CloudRequest request);
    }

    public interface IDataStore
    {
        /// <summary>
        /// Lists are exposed directly, and changes to products reach storage only through
        /// SaveProducts.
        /// </summary>
        List<Product> Products { get; }
        List<Customer> Customers { get; }
        List<Supplier> Suppliers { get; }
        List<User> Users { get; }
        void SaveProducts();
    }

    public interface IFeatureGate
    {
        bool Feature(string key);
        bool FieldOn(string key);
        bool Allows(string capability);
    }

    public interface IImpStore
    {
        List<Product> Products { get; }
        List<Customer> Customers { get; }
        List<Supplier> Suppliers { get; }
        void SaveProducts();
        void SaveCustomers();
        void SaveSuppliers();
        /// <summary>
        /// Stock moves take a signed delta, with a kind, reference and user for the record.
        /// </summary>
        void MoveStock(Product p, decimal delta, string kind, string reference, string user);
        void AppendCredit(Customer c, decimal amount, string note, DateTime time);
        void AppendPayable(Supplier s, decimal amount, string note, DateTime time);
        List<CreditEntry> LoadCredit();
        List<PayableEntry> LoadPayables();
        /// <summary>
        /// Drop methods remove every entry matching the predicate.
        /// </summary>
        void DropCredit(Predicate<CreditEntry> drop);
        void DropPayables(Predicate<PayableEntry> drop);
        /// <summary>
        /// The Since checks ask whether a record was used after a time, for callers deciding
        /// whether it may be changed.
        /// </summary>
        bool ProductUsedSince(string productId, DateTime since);
        bool CustomerOnSaleSince(string customerId, DateTime since);
        bool SupplierDeliveredSince(string supplierId, DateTime since);
        void SaveBatch(ImpBatch b);
        List<ImpBatch> LoadBatches();
        void Log(string line);
    }

    public interface IInstallIdStore
    {
        string Load();
        /// <summary>
        /// Save reports success as a bool instead of throwing.
        /// </summary>
        bool Save(string id);
    }

    public interface IJournalStore
    {
        List<string> Read();
        void Append(string line);
        /// <summary>
        /// Replace swaps in the whole journal at once, while Append adds a single line.
        /// </summary>
        void Replace(List<string> lines);
    }

    public interface IKashierTerminalGateway
    {
        TerminalHealth Probe(string terminalId);
        /// <summary>
        /// SendOnce sends a single request; Lookup and Cancel refer to it later by key.
        /// </summary>
        PaymentResult SendOnce(string terminalId, PaymentRequest request);
        PaymentResult Lookup(string terminalId, string key);
        void Cancel(string terminalId, string key);
    }

    public interface ILotStore
    {
        List<Lot> Lots { get; }
        void SaveLots();
        void AppendLotMove(LotMove m);
    }

    public interface IMachineSources
    {
        string MachineName();
        /// <summary>
        /// Hardware readings come back as Reading values, while MachineName is a plain string.
        /// </summary>
        Reading VolumeSerial();
        Reading ProcessorId();
        Reading BaseboardSerial();
        Reading MachineGuid();
        Reading SmbiosUuid();
    }
}
