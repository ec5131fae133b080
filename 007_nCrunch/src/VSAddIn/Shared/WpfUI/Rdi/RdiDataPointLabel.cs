/*
 * Renders one runtime data point's value as a small text label in the overlay, drawn black on
 * white or inverted to match the overlay's dark setting. SetValue turns the value into display
 * text, truncating it and escaping line breaks. When that display form differs from the raw
 * string, it also adds a tooltip with the fuller text. The label starts hidden, sits one line
 * above its data point, and removes itself from its parent panel when clicked.
 */
using System;

using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.VSAddIn.WpfUI;
using Microsoft.VisualStudio.Text.Formatting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiDataPointLabel : Label, IRdiRenderableElement
    {
        private string _name;
        private RdiOverlay _overlay;
        private LightweightColor _foregroundColor;
        private LightweightColor _backgroundColor;

        /// <summary>
        /// Shared cap on displayed value length; it is also used whenever a truncation call passes
        /// a negative maxLength.
        /// </summary>
        public static int MaxStringLengthInUI = 200;

        public RdiDataPointLabel(string name, RdiDataPointLocation dataPointLocation, RdiOverlay overlay)
        {
            _backgroundColor = overlay.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
            _foregroundColor = _backgroundColor.Invert();
            _name = name;
            _overlay = overlay;
            BorderThickness = new System.Windows.Thickness(0.5);
            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());
            Padding = new Thickness(1);
            Cursor = Cursors.Arrow;

            DataPointLocation = dataPointLocation;

            FontFamily = new FontFamily("Segoe UI");
        }

        public RdiDataPointLocation DataPointLocation { get; private set; }

        /// <summary>
        /// A null value gets a foreground tinted halfway toward the background and italic text. A
        /// non-null value gets the full foreground color, which is also used for the border.
        /// </summary>
        public void SetValue(RdiDataPointValue value)
        {
            if (value.Value == null)
            {
                Content = "(null)";
                Foreground = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor());
            }
            else
            {
                Foreground = new SolidColorBrush(_foregroundColor.ToWpfColor());
                BorderBrush = Foreground;
            }

            var asString = value.Value.ToStringWithNullTolerance();
            // Comparing the escaped, capped form with the raw string finds values that contain
            // line breaks or exceed the cap. Only those get a tooltip, which keeps real line
            // breaks and allows up to 400 characters.
            if (truncateRdiString(asString, processLineBreaks: true, maxLength: -1) != asString)
            {
                ToolTip = truncateRdiString(asString, processLineBreaks: false, maxLength: 400);
            }

            var box = getLabelValue(value, DataPointLocation);
            // A WPF Label treats a single underscore as an access-key marker, so doubling each one
            // makes underscores show literally.
            box = box.Replace("_", "__");

            if (value.Value == null)
            {
                FontStyle = FontStyles.Italic;
            }
            else
            {
                FontStyle = FontStyles.Normal;
            }

            Content = box;
        }

        /// <summary>
        /// A negative maxLength selects MaxStringLengthInUI. Line breaks are escaped first, so they
        /// count toward the length. Over-long text is cut so the result, with its " ..." suffix, is
        /// exactly maxLength long: a 250-character value under the default cap becomes its first
        /// 196 characters plus " ...", 200 in total.
        /// </summary>
        private static string truncateRdiString(string value, bool processLineBreaks = true, int maxLength = -1)
        {
            if (maxLength < 0)
            {
                maxLength = MaxStringLengthInUI;
            }

            if (processLineBreaks)
            {
                value = value.Replace("\r", "\\r").Replace("\n", "\\n");
            }
            if (value.Length > maxLength)
            {
                return value.Substring(0, maxLength - 4) + " ...";
            }
            return value;
        }

        /// <summary>
        /// When the location is a reliable match, only the value is shown. Otherwise the data point
        /// name is prefixed, as in "count=3", so the reader can tell which value this is.
        /// </summary>
        private static string getLabelValue(RdiDataPointValue dataPointValue, RdiDataPointLocation dataPointLocation)
        {
            if (dataPointLocation.IsReliableMatch)
            {
                return truncateRdiString(dataPointValue.Value.ToStringWithNullTolerance("(null)"));
            }
            return dataPointValue.Name + "=" + truncateRdiString(dataPointValue.Value.ToStringWithNullTolerance("(null)"));
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // Clicking dismisses the label by taking it out of its parent; the parent must be a
            // Panel for this cast to succeed.
            var parentControls = (Panel)Parent;
            parentControls.Children.Remove(this);
        }

        public int LineIndex
        {
            get { return Math.Max(DataPointLocation.LineIndex - 1, 0); } // Appear above the marker
        }

        public IWpfTextViewLine TextViewLine { get; set; }

        public double Left { get; set; }

        /// <summary>
        /// The label stays hidden until RdiDataPointMarker's mouse-enter handler makes it visible.
        /// </summary>
        public bool VisibleByDefault
        {
            get { return false; }
        }
    }
}
