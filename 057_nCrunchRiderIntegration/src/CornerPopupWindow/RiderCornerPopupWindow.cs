/*
 * Stands in for a WinForms corner popup by recording the labels and link labels it is given and
 * publishing their text, the content and the size as EventRouter events instead of drawing
 * anything. Each label added through AddLabel or AddLinkLabel gets a new Guid in its Tag. The same
 * Guid is stored in a LabelWrapper, so a later callback carrying that Guid can be matched to both
 * the wrapper and the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common.EventPiping;
using nCrunch.RiderIntegration.Events.RiderCornerPopup;
using nCrunch.VSAddIn.UI.CornerPopupWindow;

namespace nCrunch.RiderIntegration.CornerPopupWindow
{
    public class RiderCornerPopupWindow : ICornerPopupWindow
    {
        public void ShowWindow(CornerPopupLayout layout)
        {
            // Sends the live Labels list and the last Width and Height from SetDimensions; both
            // are 0 if SetDimensions was never called.
            EventRouter.Publish(new RiderCornerPopupShowEvent(Labels, Content, Width, Height));
        }

        public void HideWindow()
        {
            EventRouter.Publish(new RiderCornerPopupHideEvent());
        }

        public bool IsVisible => true;
        public string Content { get; set; }

        public void ClearLinkLabels()
        {
            // Clears only the wrappers that get published; the Controls list keeps its entries.
            Labels.Clear();
        }

        public void RemoveControl(Control control)
        {
            Controls.Remove(control);
        }

        public void SetDimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public Size LabelSize { get; }
        public Point LabelLocation { get; }
        public double ScalingFactor { get; }
        public Font Font { get; }
        public int Width { get; set; }
        public int Height { get; set; }

        public void AddLinkLabel(LinkLabel linkLabel)
        {
            // The Tag is set before the wrapper is built because the wrapper reads it back as a
            // Guid.
            linkLabel.Tag = Guid.NewGuid();
            
            Controls.Add(linkLabel);

            Labels.Add(new LabelWrapper()
                {
                    Text = linkLabel.Text,
                    GlobalIdentifier = (Guid)linkLabel.Tag,
                    IsLink = true
                }
            );
        }

        public void AddLabel(Label label)
        {
            Controls.Add(label);

            // Any control added here or in AddLinkLabel carries a Guid Tag, which the callback
            // lookup casts back to Guid.
            label.Tag = Guid.NewGuid();
            
            Labels.Add(new LabelWrapper()
                {
                    Text = label.Text,
                    GlobalIdentifier = (Guid)label.Tag,
                    IsLink = false
                }
            );
        }

        public List<Control> Controls { get; } = new();
        public List<LabelWrapper> Labels { get; } = new();

        /// <summary>
        /// Plain data copy of one label, carried in the show event; IsLink tells the callback
        /// handler whether a click should be replayed.
        /// </summary>
        [Serializable]
        public class LabelWrapper
        {
            public string Text { get; set; }
            public Guid GlobalIdentifier { get; set; }
            public bool IsLink { get; set; }
        }
    }
}
