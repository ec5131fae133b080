/*
 * Serializable description of the status icon: its text and text colour, inner and outer circle
 * colours, and spinner colours.
 */
using System;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.Client.UI
{
    [Serializable]
    public class StatusIconState
    {
        /// <summary>
        /// Default state: empty text in black, a white inner circle, a blue outer circle and no
        /// spinner colours.
        /// </summary>
        public static readonly StatusIconState Empty = new StatusIconState(string.Empty, LightweightColor.Colors.Black, LightweightColor.Colors.White, LightweightColor.Colors.Blue, Empty<LightweightColor>.Array);
        public StatusIconState(string text, LightweightColor textColor, LightweightColor innerCircleColor, LightweightColor outerCircleColor, LightweightColor[] spinnerColors)
        {
            Text = text;
            TextColor = textColor;
            InnerCircleColor = innerCircleColor;
            OuterCircleColor = outerCircleColor;
            // The array is stored as passed, not copied.
            SpinnerColors = spinnerColors;
        }

        public string Text { get; private set; }
        public LightweightColor TextColor { get; private set; }
        public LightweightColor InnerCircleColor { get; private set; }
        public LightweightColor OuterCircleColor { get; private set; }
        public LightweightColor[] SpinnerColors { get; private set; }
    }
}
