/*
 * Carries one status icon state to the drawer and the presenter: text and its colour, tooltip,
 * inner and outer circle colours, and spinner colours. Values are stored exactly as given, with no
 * checks. The drawer draws one spinner line per spinner colour and turns the text "||" into two
 * bars. The presenter animates only while the spinner array is non-empty.
 */
using nCrunch.Core;

namespace nCrunch.VSIntegration2010.StatusIcon
{
	public class StatusIconSpecification
	{
	    private string _text;
	    private string _toolTip;
        private LightweightColor _textColor;
        private LightweightColor _innerCircleColor;
        private LightweightColor _outerCircleColor;
		private LightweightColor[] _spinners;

		public StatusIconSpecification(string text, string defaultToolTip, LightweightColor textColor, LightweightColor innerCircleColor, LightweightColor outerCircleColor, LightweightColor[] spinnerColors)
		{
			GivenText(text);
			GivenDefaultToolTip(defaultToolTip);
			GivenTextColor(textColor);
			GivenInnerCircleColor(innerCircleColor);
			GivenOuterCircleColor(outerCircleColor);
			// Goes through the public setter, unlike the other values, which go through private
			// Given methods. The array reference is kept rather than copied.
			SpinnerColors = spinnerColors;
		}

		public string Text
		{
			get { return _text; }
		}

		private void GivenText(string text)
		{
			_text = text;
		}

		public string DefaultToolTip
		{
			get { return _toolTip; }
		}

		private void GivenDefaultToolTip(string toolTip)
		{
			_toolTip = toolTip;
		}

		public LightweightColor TextColor
		{
			get { return _textColor; }
		}

		private void GivenTextColor(LightweightColor textColor)
		{
			_textColor = textColor;
		}

		public LightweightColor InnerCircleColor
		{
			get { return _innerCircleColor; }
		}

		private void GivenInnerCircleColor(LightweightColor innerCircleColor)
		{
			_innerCircleColor = innerCircleColor;
		}

		public LightweightColor OuterCircleColor
		{
			get { return _outerCircleColor; }
		}

		private void GivenOuterCircleColor(LightweightColor outerCircleColor)
		{
			_outerCircleColor = outerCircleColor;
		}

		/// <summary>
		/// The only member with a public setter, so it alone can change after construction. An
		/// empty array means no spinner lines and a stopped animation.
		/// </summary>
		public LightweightColor[] SpinnerColors
		{
			get { return _spinners; }
			set { _spinners = value; }
		}
	}
}
