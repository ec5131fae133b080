/*
 * Shows a delayed custom tooltip for one element by adding a label, wrapped in its own Canvas, to
 * the nearest ancestor Canvas. Mouse enter starts a one-shot threading timer of DueTime
 * milliseconds. Its callback runs off the UI thread, so it marshals ShowToolTip to the element's
 * dispatcher. Mouse leave disposes the timer and removes the host. The label's background is the
 * rendering system's background tinted toward the foreground by 50 on dark backgrounds and by 5 on
 * light ones.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Common;
using nCrunch.Core;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public partial class RdiToolTip
    {
        private readonly Label _label;
        private readonly Canvas _host;
        private Timer _toolTipTimer;

        public UIElement ElementToDecorateWithAToolTip { get; }

        public string ToolTip { get; set; }

        /// <summary>
        /// Applied to both x and y from the decorated element's top-left corner.
        /// </summary>
        public int TooltipOffset { get; set; } = 10;

        /// <summary>
        /// Delay in milliseconds between mouse enter and showing the tooltip.
        /// </summary>
        public int DueTime { get; set; } = 1000;

        public RdiToolTip(UIElement elementToDecorateWithAToolTip, RdiRenderingSystem renderingSystem)
        {
            ElementToDecorateWithAToolTip = elementToDecorateWithAToolTip;
            elementToDecorateWithAToolTip.MouseEnter += ElementToDecorateWithAToolTip_MouseEnter;
            elementToDecorateWithAToolTip.MouseLeave += ElementToDecorateWithAToolTip_MouseLeave;
            _host = new Canvas();
            _label = new Label
            {
                Margin = new Thickness(12),
                Padding = new Thickness(5, 2, 5, 2),
                BorderThickness = new Thickness(1),
                Background = renderingSystem.BackgroundColor.IsDark 
                    ? new SolidColorBrush(renderingSystem.BackgroundColor.Tint(renderingSystem.ForegroundColor, 50).ToWpfColor()) 
                    : new SolidColorBrush(renderingSystem.BackgroundColor.Tint(renderingSystem.ForegroundColor, 5).ToWpfColor()),
                Foreground = new SolidColorBrush(renderingSystem.ForegroundColor.ToWpfColor()),
                BorderBrush = new SolidColorBrush(renderingSystem.ForegroundColor.ToWpfColor())
            };

            _host.Children.Add(_label);
        }

        /// <summary>
        /// Runs on a timer thread. WPF elements can only be touched on their owning thread, so the
        /// show is dispatched to the element's dispatcher, and errors go through ErrorHandler.
        /// </summary>
        private void toolTipTimerTrigger(object state)
        {
            ErrorHandler.DoWithErrorHandling(() =>
            {
                ElementToDecorateWithAToolTip.Dispatcher.InvokeASync(() =>
                {
                    ShowToolTip();
                });

            });
        }

        private void ElementToDecorateWithAToolTip_MouseLeave(object sender, MouseEventArgs e)
        {
            HideToolTip();
        }

        /// <summary>
        /// Disposing the timer stops a show that has not fired yet. The host is removed only if it
        /// sits in the nearest ancestor Canvas.
        /// </summary>
        public void HideToolTip()
        {
            _toolTipTimer?.Dispose();

            var parent = FindParentOfType<Canvas>(ElementToDecorateWithAToolTip);
            if (parent != null)
            {
                var children = parent.Children;
                if (children.Contains(_host))
                    children.Remove(_host);
            }
        }

        private void ElementToDecorateWithAToolTip_MouseEnter(object sender, MouseEventArgs e)
        {
            // Timeout.Infinite as the period makes the timer fire once.
            _toolTipTimer = new Timer(toolTipTimerTrigger, null, DueTime, Timeout.Infinite);
        }

        /// <summary>
        /// Any existing host is removed first; a WPF element can have only one parent, so adding it
        /// again would throw. A null or empty ToolTip leaves nothing shown.
        /// </summary>
        public void ShowToolTip()
        {
            _toolTipTimer?.Dispose();

            var parent = FindParentOfType<Canvas>(ElementToDecorateWithAToolTip);
            if (parent == null)
                return;

            if (parent.Children.Contains(_host))
                parent.Children.Remove(_host);

            if (String.IsNullOrEmpty(ToolTip))
                return;

            _label.Content = ToolTip;
            _host.Measure(new Size(double.MaxValue, double.MaxValue));
            _host.Arrange(new Rect(_label.DesiredSize));

            // Positions the host relative to the ancestor canvas. Example: the element at (40, 8)
            // with offset 10 puts the tooltip at (50, 18); ZIndex 100000 lifts it above its
            // siblings.
            var attachedItemLocation = ElementToDecorateWithAToolTip.TransformToAncestor(parent).Transform(new Point(0, 0));

            Canvas.SetLeft(_host, attachedItemLocation.X + TooltipOffset);
            Canvas.SetTop(_host, attachedItemLocation.Y + TooltipOffset);
            Panel.SetZIndex(_host, 100000);
            parent.Children.Add(_host);
            parent.UpdateLayout();
        }
    }
}
