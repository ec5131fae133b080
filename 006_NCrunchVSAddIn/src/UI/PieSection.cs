/*
 * One band of the horizontal pie graph; its width share is Value over the total of all sections.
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
