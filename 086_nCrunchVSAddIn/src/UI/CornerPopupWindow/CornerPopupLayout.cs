/*
 * Provides the base for the content shown inside the corner popup. ApplyLayout binds a layout to a
 * window and a workflow, clears the previous layout's link labels and plain labels, and sizes the
 * window. It then lets the subclass add its controls through ApplyLayoutToWindow and publishes the
 * window width in a CornerPopupShownEvent. AddLabel and AddLink place controls at the popup
 * label's x position, scaled by the window's scaling factor. Plain labels go into a static list
 * shared by every layout, so the next ApplyLayout on any instance removes them; link labels are
 * removed through the window's ClearLinkLabels instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public abstract class CornerPopupLayout
    {
        
        /// <summary>
        /// This tab index counter is shared by all layouts. Each AddLink call takes the current
        /// value and increments it, so tab order follows creation order. It starts at 3, the same
        /// value as the designer label's TabIndex.
        /// </summary>
        private static int controlIndex = 3;

        private static readonly List<Label> toRemoveFromView = new List<Label>();

        private CornerPopupWindow popupWindow_field;
        private CornerPopupWindow popupWindow
        {
            get
            {
                return popupWindow_field;
            }
            set
            {
                popupWindow_field = value;
            }
        }

        protected CornerPopupWindow PopupWindow => popupWindow;

        private CornerPopupWorkflow workflow_field;
        private CornerPopupWorkflow workflow
        {
            get
            {
                return workflow_field;
            }
            set
            {
                workflow_field = value;
            }
        }

        protected CornerPopupWorkflow Workflow => workflow;

        public abstract bool MustBeClosedByUser { get; }
        
        protected abstract void ApplyLayoutToWindow();

        public void ApplyLayout(CornerPopupWindow window, CornerPopupWorkflow workflow)
        {
            // Both fields must be set before the cleanup and the subclass hook, because Replace,
            // SetDimensions and ApplyLayoutToWindow all read PopupWindow.
            this.workflow = workflow;
            this.popupWindow = window;

            PopupWindow.ClearLinkLabels();
            toRemoveFromView.Do(Replace);
            // The list is emptied after removal, so each tracked label is removed from the window
            // only once.
            toRemoveFromView.Clear();

            SetDimensions();
            ApplyLayoutToWindow();

            EventRouter.Publish(new CornerPopupShownEvent(window.Width));
        }

        protected virtual void SetDimensions()
        {
            // The base size is in unscaled units, and the window multiplies it by its scaling
            // factor. For example, 149x87 at a factor of 1.5 becomes 223x130 after truncation.
            PopupWindow.SetDimensions(149, 87);
        }

        private void Replace(Label label)
        {
            PopupWindow.Controls.Remove(label);
        }

        protected static LinkLabel AddLink(CornerPopupWindow window, string text, int yOffSet)
        {
            var label = new LinkLabel();
            // The width is the popup label's width minus the scaling factor. For example, 140 -
            // 1.5 truncates to 138.
            label.Width = (int) (window.LabelSize.Width - window.ScalingFactor);
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Location = new Point((int) (window.LabelLocation.X * window.ScalingFactor), (int)(yOffSet * window.ScalingFactor));
            label.Margin = new Padding(4, 0, 4, 0);
            label.Name = Guid.NewGuid().ToString();
            label.TabIndex = controlIndex++;
            label.TabStop = true;
            label.Text = text;
            label.Visible = true;
            label.Font = window.Font;
            window.AddControl(label);
            label.BringToFront();

            return label;
        }

        protected static void AddLabel(CornerPopupWindow window, string text, int yOffSet)
        {
            var label = new Label {Text = text};
            label.Location = new Point((int) (window.LabelLocation.X * window.ScalingFactor), (int)(yOffSet * window.ScalingFactor));
            label.Name = Guid.NewGuid().ToString();
            label.Visible = true;
            label.Width = (int) (window.LabelSize.Width - window.ScalingFactor);
            label.TextAlign = ContentAlignment.MiddleCenter;
            // The height is the font height plus twice the scaling factor. For example, a 15-pixel
            // font at 1.5 gives 15 + 3 = 18.
            label.Height = (int)(label.Font.Height + 2 * window.ScalingFactor);

            window.AddControl(label);
            // The label is tracked so the next ApplyLayout removes it before new content is added.
            toRemoveFromView.Add(label);
            label.BringToFront();
        }
    }

    /// <summary>
    /// Carries the popup's width in pixels at the moment a layout has finished applying.
    /// </summary>
    public class CornerPopupShownEvent : RoutedEvent
    {
        private readonly int windowWidth;

        public CornerPopupShownEvent(int windowWidth)
        {
            this.windowWidth = windowWidth;
        }

        public int WindowWidth => this.windowWidth;

        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
