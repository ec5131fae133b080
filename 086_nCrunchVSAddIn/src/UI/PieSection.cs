/*
 * Holds one pie slice's integer value and its colour.
 */
using nCrunch.Core;

namespace nCrunch.VSAddIn.UI
{
    public class PieSection
    {
        public int Value;
        public LightweightColor Color;

        public PieSection(int value, LightweightColor color)
        {
            Value = value;
            Color = color;
        }
    }
}
