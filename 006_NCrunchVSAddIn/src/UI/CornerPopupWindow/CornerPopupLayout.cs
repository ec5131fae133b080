/*
 * Base class for corner popup layouts. ApplyLayout stores the window and workflow, removes the
 * previous link labels and the labels this class added, sizes the window, lets the subclass place
 * its content, and then publishes a shown event with the window's actual width. Subclasses build
 * their content through AddLink and AddLabel, which scale positions by the window's scaling
 * factor. The tab counter and the list of added labels are static, so every layout and instance
 * shares them, and the counter keeps rising across calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn.UI.CornerPopupWindow
{
    public abstract class CornerPopupLayout
    {
        /// <summary>
        /// Shared tab order counter. It starts at 3, and each AddLink call across every layout
        /// increments it.
        /// </summary>
        private static int _tabIndex;
        /// <summary>
        /// Holds the labels created by AddLabel so that the next ApplyLayout can remove them from
        /// the window. Link labels are cleared separately through ClearLinkLabels.
        /// </summary>
        private static readonly List<Label> _labels;

        protected ICornerPopupWindow PopupWindow { get; private set; }
        protected CornerPopupWorkflow Workflow { get; private set; }

        public void ApplyLayout(ICornerPopupWindow window, CornerPopupWorkflow workflow)
        {
            Workflow = workflow;
            PopupWindow = window;
            PopupWindow.ClearLinkLabels();
            // Old labels are removed before SetDimensions and ApplyLayoutToWindow run; otherwise
            // the previous layout's text would stay on the window next to the new content.
            _labels.Do(l => PopupWindow.RemoveControl(l));
            _labels.Clear();
            SetDimensions();
            ApplyLayoutToWindow();
            // Publishing happens after layout so that listeners receive the window's actual Width,
            // which can differ from the designed width.
            EventRouter.Publish(new CornerPopupShownEvent(window.Width));
        }

        protected virtual void SetDimensions()
        {
            // The default size is 149 by 87, and subclasses override this method for other sizes.
            PopupWindow.SetDimensions(149, 87);
        }

        protected static LinkLabel AddLink(ICornerPopupWindow window, string text, int yOffSet)
        {
            // Worked example: with LabelSize.Width 140 and scaling 1.5, the width becomes 140 -
            // 1.5 = 138.5, truncated to 138, and a yOffSet of 20 becomes Y 30.
            var linkLabel = new LinkLabel
            {
                Width = (int)(window.LabelSize.Width - (1 * window.ScalingFactor)),
                TextAlign = ContentAlignment.MiddleRight,
                Location = new Point((int)(window.LabelLocation.X * window.ScalingFactor), (int)(yOffSet * window.ScalingFactor)),
                Margin = new Padding(4, 0, 4, 0),
                Name = Guid.NewGuid().ToString(),
                TabIndex = _tabIndex++,
                TabStop = true,

                Text = text,
                Visible = true,
                Font = window.Font
            };
            window.AddLinkLabel(linkLabel);
            // BringToFront keeps the link above any overlapping controls on the window.
            linkLabel.BringToFront();

            return linkLabel;
        }

        protected static void AddLabel(ICornerPopupWindow window, string text, int yOffSet)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point((int)(window.LabelLocation.X * window.ScalingFactor), (int)(yOffSet * window.ScalingFactor)),
                Name = Guid.NewGuid().ToString(),
                Visible = true,
                Width = (int)(window.LabelSize.Width - (1 * window.ScalingFactor)),
                TextAlign = ContentAlignment.MiddleRight
            };
            // The height is the font height plus 2 scaled units; for example, a font height of 15
            // at scaling 2 gives 19.
            label.Height = (int) (label.Font.Height + (2 * window.ScalingFactor));
            window.AddLabel(label);
            // The label is tracked so that the next ApplyLayout removes it.
            _labels.Add(label);
            label.BringToFront();
        }

        /// <summary>
        /// Subclasses add their labels and links here, after the dimensions are already set.
        /// </summary>
        protected abstract void ApplyLayoutToWindow();

        public abstract bool MustBeClosedByUser { get; }

        static CornerPopupLayout()
        {
            _tabIndex = 3;
            _labels = new List<Label>();
        }
    }
}
