/*
 * Shows a test's display name as a one-line bordered label pair for the runtime data inspection
 * overlay at a given line. The colours follow the overlay's dark setting: the background is black
 * or white, and the border and text use its inverse. The name is split at the first " (" so that
 * the trailing details can be shown in a softer colour than the name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Rdi;
using nCrunch.Client.Model.Diagnostics.Tracing;
using nCrunch.Client.PublicTypes.Diagnostics;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.UI.Rdi;
using nCrunch.VSAddIn.WpfUI;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections.Concurrent;
using nCrunch.Common.Containers;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public class RdiDescriptionPanel : Border, IRdiRenderableElement
    {
        /// <summary>
        /// Horizontal container that is the border's only child and holds the name label and the
        /// info label, in that order.
        /// </summary>
        private StackPanel _internalPanel;
        private LightweightColor _backgroundColor;
        private LightweightColor _foregroundColor;

        /// <summary>
        /// Builds the whole visual tree at construction, so nothing needs to run afterwards before
        /// the panel is shown.
        /// </summary>
        public RdiDescriptionPanel(int lineIndex, RdiOverlay overlay, SimplifiedTest test)
        {
            LineIndex = lineIndex;

            // The foreground is always the inverse of whichever background is chosen, so the text
            // stays in contrast in both themes.
            _backgroundColor = overlay.UseDarkColor ? LightweightColor.Colors.Black : LightweightColor.Colors.White;
            _foregroundColor = _backgroundColor.Invert();

            Background = new SolidColorBrush(_backgroundColor.ToWpfColor());

            SolidColorBrush foreground = new SolidColorBrush(_foregroundColor.ToWpfColor());
            BorderThickness= new Thickness(1);
            BorderBrush = foreground;

            _internalPanel = new StackPanel { Orientation = Orientation.Horizontal };
            Child = _internalPanel;

            // Everything before " (" is the test name. For "Adds (1, 2)", name is "Adds" and info
            // is " (1, 2)", the remainder starting at the bracket.
            string name = test.DisplayName.ToString().GetAllTextBeforeSubstring(" (");
            string info = test.DisplayName.ToString().Substring(name.Length);

            Label nameLabel = new Label
            {
                Background = Background,
                Padding = new Thickness(3, 0, 3, 0),
                Foreground = foreground,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Content = name,
            };

            _internalPanel.Children.Add(nameLabel);

            // The info label's text colour comes from the Tint call with 50 against the
            // background, which sets the details apart from the name's full foreground colour.
            Label infoLabel = new Label
            {
                Background = Background,
                Padding = new Thickness(3, 0, 3, 0),
                Foreground = new SolidColorBrush(_foregroundColor.Tint(_backgroundColor, 50).ToWpfColor()),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Content = info,
            };

            _internalPanel.Children.Add(infoLabel);
        }

        public int LineIndex { get; }

        public double Left { get; }

        public IWpfTextViewLine TextViewLine { get; set; }

        /// <summary>
        /// These panels are always visible without any user action.
        /// </summary>
        public bool VisibleByDefault => true;
    }
}
