/*
 * Small WPF helpers for size arithmetic, rendering an element into a bitmap, and checking whether
 * an input element lies inside a visual ancestor of a given type.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace nCrunch.VSAddIn.WpfUI
{
    public static class WpfExtensions
    {
        public static Size Add( this Size size, Size other )
        {
            return new Size( size.Width + other.Width, size.Height + other.Height );
        }

        /// <summary>
        /// Total horizontal and vertical thickness; e.g. Thickness(12,0,0,0) gives Size(12, 0).
        /// </summary>
        public static Size Collapse( this Thickness thickness )
        {
            return new Size( thickness.Left + thickness.Right, thickness.Top + thickness.Bottom );
        }

        /// <summary>
        /// Renders the element at its current RenderSize, which must be non-zero in both dimensions
        /// or an exception is thrown. The size is rounded up to whole pixels at 96 DPI, so 10.2 by
        /// 5 gives an 11 by 5 bitmap, and the element is painted through a VisualBrush into a
        /// rectangle at (0, 0).
        /// </summary>
        public static ImageSource CaptureAsImage( this UIElement element )
        {
            if ( element.RenderSize.Width == 0 || element.RenderSize.Height == 0 )
            {
                throw new Exception("Cannot capture image - no data available");
            }

            var renderSize = new Size(element.RenderSize.Width, element.RenderSize.Height);
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(renderSize.Width),
                (int)Math.Ceiling(renderSize.Height),
                96, 96,
                PixelFormats.Pbgra32);

            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new VisualBrush(element), null, new Rect(new Point(), renderSize));
            }

            bitmap.Render(dv);

            return bitmap;
        }

        /// <summary>
        /// Checks the element itself first, then its visual parents; true as soon as one is a T.
        /// Returns false for a non-DependencyObject, on reaching a non-visual object, or at the
        /// visual root.
        /// </summary>
        public static bool IsChildOfElementWithType<T>( this IInputElement element )
        {
            var dependencyObject = element as DependencyObject;

            if ( dependencyObject == null )
            {
                return false;
            }

            do
            {
                if ( dependencyObject is T )
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so the walk stops
                // with false at anything else, such as a content element.
                if ( !( dependencyObject is Visual ) && !( dependencyObject is System.Windows.Media.Media3D.Visual3D ) )
                {
                    return false;
                }

                dependencyObject = VisualTreeHelper.GetParent( dependencyObject );
            }
            while ( dependencyObject != null );

            return false;
        }
    }
}
