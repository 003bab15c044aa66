using System;
using System.Collections.Generic;

namespace ZalteRio
{
	/// <summary>
	/// In-memory imp store for tests: keeps everything in lists and counts saves.
	/// </summary>
	public sealed class MemoryImpStore : IImpStore
	{
		/// <summary>Every known product. Mutate in place; save with <see cref="SaveProducts"/>.</summary>
		public List<Product> Products { get; set; }
		/// <summary>Every known customer. Mutate in place; save with <see cref="SaveCustomers"/>.</summary>
		public List<Customer> Customers { get; set; }
		/// <summary>Every known supplier. Mutate in place; save with <see cref="SaveSuppliers"/>.</summary>
		public List<Supplier> Suppliers { get; set; }

		/// <summary>
		/// Incremented only by the Save methods below, so tests can assert how many times each file
		/// would have been written.
		/// </summary>
		public int ProductSaves, CustomerSaves, SupplierSaves;

		/// <summary>Customer credit charge log.</summary>
		public readonly List<CreditEntry> Credit = new List<CreditEntry>();
		/// <summary>Supplier invoice log.</summary>
		public readonly List<PayableEntry> Payables = new List<PayableEntry>();
		/// <summary>Stored import batches, in the order they were first saved.</summary>
		public readonly List<ImpBatch> Batches = new List<ImpBatch>();
		/// <summary>Audit lines written with <see cref="Log"/>.</summary>
		public readonly List<string> Lines = new List<string>();
		/// <summary>Stock movements recorded by <see cref="MoveStock"/>.</summary>
		public readonly List<Movement> Movements = new List<Movement>();
		/// <summary>Products with sales, as (product id, time) pairs.</summary>
		public readonly List<KeyValuePair<string, DateTime>> SoldProducts = new List<KeyValuePair<string, DateTime>>();
		/// <summary>Customers on sales, as (customer id, time) pairs.</summary>
		public readonly List<KeyValuePair<string, DateTime>> CustomersOnSales = new List<KeyValuePair<string, DateTime>>();
		/// <summary>Suppliers with deliveries, as (supplier id, time) pairs.</summary>
		public readonly List<KeyValuePair<string, DateTime>> Deliveries = new List<KeyValuePair<string, DateTime>>();

		/// <summary>Empty store: no customers, suppliers, products or logs.</summary>
		public MemoryImpStore()
		{
			// The lists start empty but are settable, so a test can swap in its own data before
			// running an import.
			Products = new List<Product>();
			Customers = new List<Customer>();
			Suppliers = new List<Supplier>();
		}

		// Count saves so they are observable in tests.
		/// <summary>Remember that the product file was saved.</summary>
		public void SaveProducts() { this.ProductSaves++; }
		/// <summary>Remember that the customer file was saved.</summary>
		public void SaveCustomers() { this.CustomerSaves++; }
		/// <summary>Remember that the supplier file was saved.</summary>
		public void SaveSuppliers() { this.SupplierSaves++; }

		/// <summary>Applies a stock delta (zero changes and logs nothing) and logs it.</summary>
		public void MoveStock(Product p, decimal delta, string kind, string reference, string user)
		{
			// A zero delta returns before touching stock, so no empty movement reaches the log.
			if (delta == 0m) return;
			p.Stock += delta;
			// After records the stock once the delta is applied; for example, stock 10 with delta
			// -3 logs After 7.
			this.Movements.Add(new Movement { ProductId = p.Id, Delta = delta, After = p.Stock, Kind = kind, Ref = reference, User = user });
		}

		/// <summary>Appends a credit-charge line; never updates the customer balance.</summary>
		public void AppendCredit(Customer c, decimal amount, string note, DateTime time)
		{
			// The type is always "CHARGE"; the customer balance itself is left as it is.
			this.Credit.Add(new CreditEntry { Time = time, Type = "CHARGE", CustomerId = c.Id, CustomerName = c.Name, Amount = amount, Note = note });
		}

		/// <summary>Appends a supplier-invoice line; never updates the supplier balance.</summary>
		public void AppendPayable(Supplier s, decimal amount, string note, DateTime time)
		{
			// The type is always "INVOICE"; the supplier balance itself is left as it is.
			this.Payables.Add(new PayableEntry { Time = time, Type = "INVOICE", SupplierId = s.Id, SupplierName = s.Name, Amount = amount, Note = note });
		}

		/// <summary>Copy of the whole credit log.</summary>
		public List<CreditEntry> LoadCredit() { return new List<CreditEntry>(this.Credit); }
		/// <summary>Copy of the whole supplier invoice log.</summary>
		public List<PayableEntry> LoadPayables() { return new List<PayableEntry>(this.Payables); }
		/// <summary>Removes every logged credit line the predicate matches.</summary>
		public void DropCredit(Predicate<CreditEntry> drop) { this.Credit.RemoveAll(drop); }
		/// <summary>Removes every logged supplier-invoice line the predicate matches.</summary>
		public void DropPayables(Predicate<PayableEntry> drop) { this.Payables.RemoveAll(drop); }

		/// <summary>Whether the product was sold at or after the given time.</summary>
		public bool ProductUsedSince(string id, DateTime since)
		{
			// The check is inclusive, so a sale stamped exactly at the given time counts as use.
			return this.SoldProducts.Exists(x => x.Key == id && x.Value >= since);
		}

		/// <summary>Whether the customer was on a sale at or after the given time.</summary>
		public bool CustomerOnSaleSince(string id, DateTime since)
		{
			return this.CustomersOnSales.Exists(x => x.Key == id && x.Value >= since);
		}

		/// <summary>Whether the supplier had a delivery at or after the given time.</summary>
		public bool SupplierDeliveredSince(string id, DateTime since)
		{
			return this.Deliveries.Exists(x => x.Key == id && x.Value >= since);
		}

		/// <summary>Inserts or replaces the batch by id (stored as copies).</summary>
		public void SaveBatch(ImpBatch b)
		{
			// Batches are matched by id, so saving the same id again replaces it in place and
			// keeps its first position.
			int i = this.Batches.FindIndex(x => x.Id == b.Id);
			// A JSON round trip stores a detached copy, so later changes to the caller's batch do
			// not reach the store until it is saved again.
			if (i >= 0) this.Batches[i] = ImpBatch.FromJson(b.ToJson());
			else this.Batches.Add(ImpBatch.FromJson(b.ToJson()));
		}

		/// <summary>Copy of the list of stored batches, in stored order.</summary>
		public List<ImpBatch> LoadBatches()
		{
			// This is a new list but holds the same stored batch objects, so changing a loaded
			// batch changes the stored one.
			return new List<ImpBatch>(this.Batches);
		}

		/// <summary>Records one audit line (kept in memory only).</summary>
		public void Log(string line) { this.Lines.Add(line); }
	}
}
