using System;
using System.Collections.Generic;

namespace ZalteRio {
    public class ShiftSummary {
        public ShiftInfo Shift;
        public DateTime End;
        public int Receipts, Returns, Voids;
        public decimal Sales, CashSales, CardSales, CreditSales;
        public decimal Discounts, Refunds, Vat, Service;
        public decimal CashIn, CashOut, CreditPayments, Items, PointsSales;
        public decimal CardTerminal, CardQr, CardManual;   // shift totals by channel
        public int CardTerminalCount, CardQrCount, CardManualCount;
        public decimal DriverCash, DriverIn;   // the delivery cashier's collections
        public decimal CreditPaymentsCard;     // paid on account by card
        public List<string[]> Movements = new List<string[]>();
        public List<TillTotal> Tills = new List<TillTotal>();     // other tills in the combined Z

        // Cash expected in the drawer at the end of the shift.
        public decimal Expected {
            get {
                // Expected drawer cash is the float plus cash sales, payments on account and cash
                // in, less cash out; driver cash leaves and driver collections return.
                return Shift.Float + CashSales + CreditPayments + CashIn - CashOut
                     - DriverCash + DriverIn;
            }
        }

        // Whether any of the combined Z is another till's.
        public bool OtherTills {
            get {
                // A till with an empty name is this till's own share, so only a named entry counts
                // as another till.
                foreach (TillTotal t in Tills)
                    if (t.Name.Length > 0) return true;
                return false;
            }
        }
    }

    // One other till's contribution to the combined Z.
    public class TillTotal {
        public int Receipts;
        public decimal Sales, Cash, Card, Credit;
        public string Name = "";
    }

    // The shift's opening record.
    public class ShiftInfo {
        public DateTime Start;
        public decimal Float;
        public string Cashier = "";
    }
}
