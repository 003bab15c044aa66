/*
 * Declares the import enums: detected file kinds, column value types, decimal separator choices
 * and date order choices. The last two each offer Auto alongside explicit options.
 */
namespace ZalteRio {
  public enum ImportFileKind {
    Table,
    Backup,
    ProductsTxt,
    NoProducts,
    SalesExport,
    StockExport,
    Customers,
    ProgramFile,
    OldExcel,
    NotATable,
    Damaged,
    Empty
  }

  public enum ImpType {
    Text,
    Money,
    Qty,
    Barcode,
    Phone,
    Email,
    Date,
    Bool,
    Percent
  }

  public enum ImpDecimal {
    Auto,
    Point,
    Comma
  }

  public enum ImpDateOrder {
    Auto,
    DayFirst,
    MonthFirst
  }
}
