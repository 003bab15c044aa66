/*
 * Holds the single field-name constant Field, whose value is "ins".
 */
namespace ZalteRio
{
    public static class InsWire {
        public const string Field = "ins";
    }
}
