/*
 * Stands in for a corner popup window without drawing anything. Labels added to it are recorded as
 * serializable wrappers, and ShowWindow publishes those wrappers with Content, Width and Height
 * through EventRouter for the Rider side to render; HideWindow publishes a hide event. Each
 * wrapper's GlobalIdentifier is the Guid stored in its control's Tag, which links the two. Values
 * are read when ShowWindow runs, so labels, content and dimensions must be set before it is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using nCrunch.Common.EventPiping;
using nCrunch.RiderIntegration.Events.RiderCornerPopup;
using nCrunch.VSAddIn.UI.CornerPopupWindow;

namespace nCrunch.RiderIntegration.CornerPopupWindow;

public class RiderCornerPopupWindow : ICornerPopupWindow
{
    /// <summary>
    /// Serializable copy of a label that the show event carries instead of the WinForms control.
    /// </summary>
    [Serializable]
    public class LabelWrapper
    {
        public string Text { get; set; }
        public Guid GlobalIdentifier { get; set; }
        public bool IsLink { get; set; }
    }

    public void ShowWindow(CornerPopupLayout layout)
    {
        EventRouter.Publish(new RiderCornerPopupShowEvent(Labels, Content, Width, Height));
    }

    public void HideWindow()
    {
        EventRouter.Publish(new RiderCornerPopupHideEvent());
    }

    /// <summary>
    /// Reports true whether or not HideWindow has run.
    /// </summary>
    public bool IsVisible => true;
    public string Content { get; set; }
    public List<Control> Controls { get; } = new();
    public List<LabelWrapper> Labels { get; } = new();

    public void ClearLinkLabels()
    {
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

    /// <summary>
    /// These have no setter or initializer, so they keep their default values.
    /// </summary>
    public System.Drawing.Size LabelSize { get; }
    public System.Drawing.Point LabelLocation { get; }
    public double ScalingFactor { get; }
    public System.Drawing.Font Font { get; }
    public int Width { get; set; }
    public int Height { get; set; }

    public void AddLinkLabel(LinkLabel linkLabel)
    {
        linkLabel.Tag = Guid.NewGuid();
        Controls.Add(linkLabel);
        Labels.Add(new LabelWrapper { Text = linkLabel.Text, GlobalIdentifier = (Guid)linkLabel.Tag, IsLink = true });
    }

    public void AddLabel(Label label)
    {
        Controls.Add(label);
        label.Tag = Guid.NewGuid();
        Labels.Add(new LabelWrapper { Text = label.Text, GlobalIdentifier = (Guid)label.Tag, IsLink = false });
    }
}
