/*
 * Shows a bordered text label on the nearest ancestor Canvas of a decorated element once the mouse
 * has rested on it for DueTime milliseconds, and removes it when the mouse leaves. Mouse enter
 * starts a one-shot thread-pool timer, whose callback marshals ShowToolTip onto the element's
 * dispatcher inside the error handler. ShowToolTip and HideToolTip both dispose the pending timer
 * and look up the ancestor Canvas afresh, removing the label's host before any re-add, so the host
 * sits on that canvas at most once. Colors come from the rendering system, with the label tinted
 * more strongly on dark backgrounds.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.VSAddIn.WpfUI.Common;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public class RdiToolTip
    {
        /// <summary>
        /// Holds the text and colors; it is the only child of _host.
        /// </summary>
        private readonly Label _label;
        /// <summary>
        /// Wrapper Canvas that is added to and removed from the ancestor canvas, so it can be
        /// positioned and z-ordered as a unit.
        /// </summary>
        private readonly Canvas _host;
        /// <summary>
        /// One-shot timer created on each mouse enter and disposed by show or hide.
        /// </summary>
        private System.Threading.Timer _toolTipTimer;

        public UIElement ElementToDecorateWithAToolTip { get; }

        public string ToolTip { get; set; }
        /// <summary>
        /// Added to both X and Y of the element's top-left corner when placing the tooltip.
        /// </summary>
        public int TooltipOffset { get; set; } = 10;
        /// <summary>
        /// Delay in milliseconds between mouse enter and the tooltip appearing.
        /// </summary>
        public int DueTime { get; set; } = 1000;

        public RdiToolTip( UIElement elementToDecorateWithAToolTip, RdiRenderingSystem renderingSystem )
        {
            ElementToDecorateWithAToolTip = elementToDecorateWithAToolTip;

            elementToDecorateWithAToolTip.MouseEnter += ElementToDecorateWithAToolTip_MouseEnter;
            elementToDecorateWithAToolTip.MouseLeave += ElementToDecorateWithAToolTip_MouseLeave;

            _host = new Canvas();

            var backgroundColor = renderingSystem.BackgroundColor;
            _label = new Label
            {
                Margin          = new Thickness(12),
                Padding         = new Thickness(5, 2, 5, 2),
                BorderThickness = new Thickness(1),
                Background      = backgroundColor.IsDark 
                    ? new SolidColorBrush( renderingSystem.BackgroundColor.Tint( renderingSystem.ForegroundColor, 50).ToWpfColor() )
                    : new SolidColorBrush( renderingSystem.BackgroundColor.Tint( renderingSystem.ForegroundColor, 5 ).ToWpfColor() ),
                Foreground      = new SolidColorBrush( renderingSystem.ForegroundColor.ToWpfColor() ),
                BorderBrush     = new SolidColorBrush( renderingSystem.ForegroundColor.ToWpfColor() ),
            };
            
            _host.Children.Add( _label );
        }

        /// <summary>
        /// Runs on a thread-pool thread, so ShowToolTip is dispatched to the element's UI thread
        /// rather than called directly.
        /// </summary>
        private void toolTipTimerTrigger( object state )
        {
            ErrorHandler.DoWithErrorHandling( () => ElementToDecorateWithAToolTip.Dispatcher.InvokeASync( () => ShowToolTip() ) );
        }
      

        /// <summary>
        /// Starts at the child's parent, so the child itself is never returned; recurses upward and
        /// yields null once the visual root is passed without a match.
        /// </summary>
        public static T FindParentOfType<T>( DependencyObject child ) where T : DependencyObject
        {
            //get parent item
            var parentObject = VisualTreeHelper.GetParent( child );

            //we've reached the end of the tree
            if ( parentObject == null ) return null;

            //check if the parent matches the type we're looking for
            if ( parentObject is T parent )
            {
                return parent;
            }
            else
            {
                //use recursion to proceed with next level
                return FindParentOfType<T>( parentObject );
            }
        }

        private void ElementToDecorateWithAToolTip_MouseLeave( object sender, MouseEventArgs e )
        {
            HideToolTip();
        }

        public void HideToolTip()
        {
            // Cancels a pending show so the tooltip does not appear after the mouse has left.
            _toolTipTimer?.Dispose();

            var hostParent = FindParentOfType<Canvas>(ElementToDecorateWithAToolTip);

            var elements = hostParent?.Children;
            // hostParent is null when no ancestor Canvas exists, in which case there is nothing to
            // remove.
            if ( elements != null && elements.Contains( _host ) )
            {
                elements.Remove( _host );
            }
        }

        private void ElementToDecorateWithAToolTip_MouseEnter( object sender, MouseEventArgs e )
        {
            // Timeout.Infinite as the period makes the timer fire once, after DueTime.
            _toolTipTimer = new System.Threading.Timer( toolTipTimerTrigger, null, DueTime, Timeout.Infinite );
        }

        public void ShowToolTip()
        {
            _toolTipTimer?.Dispose();

            var hostParent = FindParentOfType<Canvas>( ElementToDecorateWithAToolTip );

            if ( hostParent == null )
            {
                return;
            }

            // Removing first lets a repeated show re-add the host without putting it on the canvas
            // twice.
            if ( hostParent.Children.Contains( _host ) )
            {
                hostParent.Children.Remove( _host );
            }

            // Empty text leaves the tooltip hidden, since the host was already removed above.
            if ( string.IsNullOrEmpty( ToolTip ) )
            {
                return;
            }

            _label.Content = ToolTip;

            // The unbounded measure gives the label its natural size, and the host is arranged to
            // exactly that size.
            _host.Measure( new Size( double.MaxValue, double.MaxValue ) );
            _host.Arrange( new Rect( _label.DesiredSize ) );

            // Element's top-left in canvas coordinates; e.g. (40, 8) with offset 10 places the
            // host at (50, 18).
            var relativeLocation = ElementToDecorateWithAToolTip.TransformToAncestor( hostParent ).Transform( new Point( 0, 0 ) );

            Canvas.SetLeft( _host, relativeLocation.X + TooltipOffset );
            Canvas.SetTop( _host, relativeLocation.Y + TooltipOffset );
            // The high z-index keeps the tooltip above its canvas siblings.
            Panel.SetZIndex( _host, 100000 );

            hostParent.Children.Add( _host );

            // Forces layout now so the tooltip renders at its new position immediately.
            hostParent.UpdateLayout();
        }
    }
}
