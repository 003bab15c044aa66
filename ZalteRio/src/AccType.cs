/*
 * Sorts accounts into types and names each type for the target software. Of turns a posting
 * bucket's family into one of twelve type strings. TallyGroup turns a type into a Tally group, and
 * ZohoType turns it into a Zoho Books account type. Families and types that are not listed fall
 * through to Expense, "Indirect Expenses" and "Expense".
 */
namespace ZalteRio
{
    // The type of an account, so the export knows what it is: Tally files
    // every ledger under a group and Zoho Books types every account.
    public static class AccType
    {
        /// <summary>
        /// Twelve types. Expense is also the value AccAccount starts with, so an untyped account
        /// takes the default branch below.
        /// </summary>
        public const string Income = "income", Tax = "tax", Expense = "expense", Cash = "cash",
            Bank = "bank", Receivable = "receivable", Payable = "payable", Cogs = "cogs",
            Stock = "stock", Liability = "liability", Suspense = "suspense", Purchase = "purchase";

        // The type a posting bucket's family belongs to; anything not known is
        // an expense.
        public static string Of(string bucket)
        {
            // The switch sees only the family, so every bucket in a family shares a type. Some
            // families end in a colon and are listed separately from the bare names.
            switch (AccBucket.Family(bucket))
            {
                // Returns sit with income, so a ledger for returns is typed as income.
                case "sales": case "sales:": case "sales_rate:": case "service": case "returns":
                    return Income;
                case "vat:": return Tax;
                case Cash: return Cash;
                case "card_qr": case "card": case "card_terminal": return Bank;
                case "receivables": case "staff_advances": return Receivable;
                case "staff_payable": case "payables": case "payroll_payable": return Payable;
                // Social-insurance payables count as a liability, while payroll tax below counts
                // as a tax.
                case "si_payable": return Liability;
                case "payroll_tax": return Tax;
                case "loyalty": return Liability;
                case "cogs": return Cogs;
                case "inventory": return Stock;
                case "purchases": return Purchase;
                case "clearing": return Suspense;
                default: return Expense;
            }
        }

        // Tally's own group names.
        public static string TallyGroup(string type)
        {
            // Cogs goes to "Direct Expenses". Expense and any unknown type land in "Indirect
            // Expenses".
            switch (type)
            {
                case Income: return "Sales Accounts";
                case Tax: return "Duties & Taxes";
                case Cash: return "Cash-in-Hand";
                case Bank: return "Bank Accounts";
                case Receivable: return "Sundry Debtors";
                case Payable: return "Sundry Creditors";
                case Liability: return "Current Liabilities";
                case Cogs: return "Direct Expenses";
                case Stock: return "Current Assets";
                case Purchase: return "Purchase Accounts";
                case Suspense: return "Suspense A/c";
                default: return "Indirect Expenses";
            }
        }

        // Zoho Books' chart-of-accounts CSV takes its own set of names.
        public static string ZohoType(string type)
        {
            // Several types share one Zoho name: bank, receivable and suspense are all "Other
            // Current Asset"; tax, payable and liability are all "Other Current Liability"; and
            // cogs and purchase are both "Cost Of Goods Sold". The type cannot be recovered from
            // the Zoho name.
            switch (type)
            {
                case Income: return "Income";
                case Tax: return "Other Current Liability";
                case Cash: return "Cash";
                case Bank: return "Other Current Asset";
                case Receivable: return "Other Current Asset";
                case Payable: return "Other Current Liability";
                case Liability: return "Other Current Liability";
                case Cogs: return "Cost Of Goods Sold";
                case Stock: return "Stock";
                case Purchase: return "Cost Of Goods Sold";
                case Suspense: return "Other Current Asset";
                default: return "Expense";
            }
        }
    }
}
