/*
 * Checks that a credit note may reference an invoice, then copies the invoice's id, number and day
 * onto the credit and trims its reason.
 */
using System;

namespace ZalteRio.Books
{
    public static class BooksCreditReference
    {
        public static void Validate(BooksDocument credit, BooksDocument invoice)
        {
            // The invoice needs a number and journal and must match customer, branch and currency.
            // The credit day, compared as a string, may not precede the invoice day.
            if (credit.Kind != "credit" || invoice == null || invoice.Kind != "invoice" || (invoice.Status != "open" && invoice.Status != "partly" && invoice.Status != "paid")
                || invoice.Number.Length == 0 || invoice.Journal.Length == 0 || credit.Customer != invoice.Customer || credit.Branch != invoice.Branch
                || credit.Currency != invoice.Currency || string.CompareOrdinal(credit.Day, invoice.Day) < 0
                || string.IsNullOrWhiteSpace(credit.CreditReason) || credit.CreditReason.Length > 800)
                throw new BooksException("bks_credit_reference_invalid");
            credit.OriginalInvoice = invoice.Id; credit.OriginalNumber = invoice.Number; credit.OriginalDay = invoice.Day; credit.CreditReason = credit.CreditReason.Trim();
        }
    }
}
