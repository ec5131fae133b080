/*
 * A white label with a thin black border that shows the given text and removes itself from its
 * parent panel when clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace nCrunch.VSAddIn.Shared.WpfUI
{
    public class WpfFloatingLabel : Label
    {
        public WpfFloatingLabel(string text)
        {
            Content = text;
            BorderThickness = new Thickness(0.5);
            BorderBrush = new SolidColorBrush(Colors.Black);
            Background = new SolidColorBrush(Colors.White);
            Padding = new Thickness(1);
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Parent must be a Panel: with no parent the cast yields null, and the removal then
        /// throws.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            ((Panel)Parent).Children.Remove(this);
        }
    }
}
