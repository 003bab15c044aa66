/*
 * Declares the sync ports. One is a text file store with read, write, append and folder listing.
 * The other is a product store with locking, stock moves, pictures, capability checks and backup.
 */
namespace ZalteRio {
  using System;
  using System.Collections.Generic;

  public interface ISyncFiles {
    string Read(string name);
    void Write(string name, string text);
    void Append(string name, string text);
    List<string> List(string folder);
  }

  public interface ISyncStore {
    System.Collections.Generic.List<Product> Products { get; }
    /// <summary>
    /// Locked takes the change to run as an Action.
    /// </summary>
    void Locked(System.Action change);
    void SaveProducts();
    Product AddProduct(string preferId, string category);
    System.Collections.Generic.List<Sale> OwnSales(DateTime from, DateTime to);
    /// <summary>
    /// MoveStock applies a decimal delta, whereas SetStock writes an absolute value. Only MoveStock
    /// takes a kind.
    /// </summary>
    void MoveStock(Product p, decimal delta, string kind, string reference);
    void SetStock(Product p, decimal value, string reference);
    byte[] ReadPicture(string file);
    string SavePicture(byte[] jpeg, string name);
    bool Allows(string cap);
    string Backup();
  }
}
