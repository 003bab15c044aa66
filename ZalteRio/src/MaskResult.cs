/*
 * Carries a text value together with an int caret position.
 */
namespace ZalteRio
{
    public struct MaskResult
    {
        public string Text;
        public int Caret;
    }
}
