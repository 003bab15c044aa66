/*
 * Declares a lookup that returns a receipt word for a string key.
 */
namespace ZalteRio
{
    public interface IReceiptWords {
        string Word(string key);
    }
}
