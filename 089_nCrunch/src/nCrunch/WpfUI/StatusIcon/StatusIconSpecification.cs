/*
 * Holds the text, default tooltip and colours that describe one appearance of the status icon.
 * Every value is set through the constructor. Only SpinnerColors has a public setter, so the other
 * values cannot change after construction.
 */
using nCrunch.Core;

namespace nCrunch.WpfUI.StatusIcon
{
    public class StatusIconSpecification
    {
        private string text;
        private string defaultToolTip;
        private LightweightColor textColor;
        private LightweightColor innerCircleColor;
        private LightweightColor outerCircleColor;
        /// <summary>
        /// Stored by reference, so any changes the caller makes to the array's elements after
        /// construction show through this property.
        /// </summary>
        private LightweightColor[] spinnerColors;

        /// <summary>
        /// No argument is checked, so null text, a null tooltip or a null array is stored as given.
        /// </summary>
        public StatusIconSpecification(string text, string defaultToolTip, LightweightColor textColor, LightweightColor innerCircleColor, LightweightColor outerCircleColor, LightweightColor[] spinnerColors)
        {
            SetText(text);
            SetDefaultToolTip(defaultToolTip);
            SetTextColor(textColor);
            SetInnerCircleColor(innerCircleColor);
            SetOuterCircleColor(outerCircleColor);
            // Unlike the other values, this one is assigned through the public property rather
            // than a private setter.
            SpinnerColors = spinnerColors;
        }

        public string Text
        {
            get { return this.text; }
        }

        private void SetText(string text)
        {
            this.text = text;
        }

        public string DefaultToolTip
        {
            get { return this.defaultToolTip; }
        }

        private void SetDefaultToolTip(string defaultToolTip)
        {
            this.defaultToolTip = defaultToolTip;
        }

        public LightweightColor TextColor
        {
            get { return this.textColor; }
        }

        private void SetTextColor(LightweightColor textColor)
        {
            this.textColor = textColor;
        }

        public LightweightColor InnerCircleColor
        {
            get { return this.innerCircleColor; }
        }

        private void SetInnerCircleColor(LightweightColor innerCircleColor)
        {
            this.innerCircleColor = innerCircleColor;
        }

        public LightweightColor OuterCircleColor
        {
            get { return this.outerCircleColor; }
        }

        private void SetOuterCircleColor(LightweightColor outerCircleColor)
        {
            this.outerCircleColor = outerCircleColor;
        }

        /// <summary>
        /// The only member that callers can replace after construction. Assigning it swaps the
        /// whole array.
        /// </summary>
        public LightweightColor[] SpinnerColors
        {
            get { return this.spinnerColors; }
            set { this.spinnerColors = value; }
        }
    }
}
