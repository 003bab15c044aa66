/*
 * Chooses between the desktop and cloud receipt profiles.
 */
namespace ZalteRio {
    public enum ReceiptProfile {
        Desktop,
        Cloud
    }
}
