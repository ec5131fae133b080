using System.Windows;
using System.Windows.Media;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public partial class RdiToolTip
    {
        /// <summary>
        /// The nearest ancestor of type T in the visual tree (the child itself is never returned),
        /// or null when there is none.
        /// </summary>
        public static T FindParentOfType<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null)
                return null;

            return parentObject as T ?? FindParentOfType<T>(parentObject);
        }
    }
}
