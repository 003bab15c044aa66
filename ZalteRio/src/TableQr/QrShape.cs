/*
 * Lists the table QR shapes: round, square or card.
 */
namespace ZalteRio.TableQr {
    public enum QrShape {
        Round,
        Square,
        Card
    }
}
