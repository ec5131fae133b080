/*
 * Adds a visual-tree helper that scans a WPF element's direct children from last to first and
 * returns the first one whose runtime type name matches exactly, or null when none does.
 */
using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI
{
    public static class WpfExtensions
    {
        public static DependencyObject GetLastChildWithTypeName(
            this DependencyObject parent,
            string typeName)
        {
            for (int index = VisualTreeHelper.GetChildrenCount(parent) - 1; index >= 0; --index)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);

                if (child.GetType().Name == typeName)
                {
                    return child;
                }
            }

            return null;
        }
    }
}
