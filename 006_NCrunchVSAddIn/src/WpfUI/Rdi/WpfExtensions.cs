/*
 * Small WPF helpers for size arithmetic, screen location, rendering an element into a bitmap and
 * testing the visual-tree ancestry of an input element.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public static class WpfExtensions
    {
        /// <summary>
        /// Component-wise sum of widths and heights.
        /// </summary>
        public static Size Add(this Size size, Size other)
        {
            return new Size(size.Width + other.Width, size.Height + other.Height);
        }

        /// <summary>
        /// Total horizontal and vertical thickness. Example: Thickness(12, 0, 0, 0) gives 12 by 0.
        /// </summary>
        public static Size Collapse(this Thickness thickness)
        {
            return new Size(thickness.Left + thickness.Right, thickness.Top + thickness.Bottom);
        }

        /// <summary>
        /// The element's top left corner in screen coordinates (device pixels).
        /// </summary>
        public static Point GetLocationOnScreen(this UIElement element)
        {
            return element.PointToScreen(new Point(0, 0));
        }

        /// <summary>
        /// Throws if either dimension of the render size is zero. Otherwise the bitmap is sized by
        /// rounding each dimension up at 96 DPI (100.4 by 20 gives 101 by 20). The element is drawn
        /// through a VisualBrush into a DrawingVisual, so it lands at the origin wherever it sits
        /// in its parent.
        /// </summary>
        public static ImageSource CaptureAsImage(this UIElement element)
        {
            if (element.RenderSize.Width == 0 || element.RenderSize.Height == 0)
                throw new Exception("Cannot capture image - no data available");

            var area = new Size(element.RenderSize.Width, element.RenderSize.Height);
            var resultBitmap = new RenderTargetBitmap((int) Math.Ceiling(area.Width), (int) Math.Ceiling(area.Height), 96, 96, PixelFormats.Pbgra32);
            var resultWindow = new DrawingVisual();

            using (var context = resultWindow.RenderOpen())
            {
                var brush = new VisualBrush(element);
                context.DrawRectangle(brush, null, new Rect(new Point(), area));
            }

            resultBitmap.Render(resultWindow);

            return resultBitmap;
        }

        /// <summary>
        /// Walks upward from the element itself, so an element of type T counts. It returns false
        /// at the first non-visual object, such as a content element, or when the root is passed
        /// without a match.
        /// </summary>
        public static bool IsChildOfElementWithType<T>(this IInputElement element)
        {
            if (!(element is DependencyObject dependencyObject))
                return false;

            do
            {
                if (dependencyObject is T)
                    return true;

                if (!(dependencyObject is Visual || dependencyObject is System.Windows.Media.Media3D.Visual3D))
                    return false;

                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);
            } while (dependencyObject != null);

            return false;
        }
    }
}
