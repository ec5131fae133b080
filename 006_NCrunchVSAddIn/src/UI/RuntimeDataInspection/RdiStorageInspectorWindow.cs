/*
 * Hosts a StorageInspectorControl in a dockable window for the local grid address, routing the
 * control's user-setting writes through the window and forwarding settings and UI scaling changes
 * to it.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client.UI;
using nCrunch.Client.UI.RuntimeDataInspection;
using nCrunch.Core.Grid;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;

namespace nCrunch.VSAddIn.UI.RuntimeDataInspection;

/// <summary>
/// This window provides access to the underlying RDI data storage, so it reflects how much space RDI is taking up on disk.
/// Rows from storage can be marked for deletion.
/// </summary>
public class RdiStorageInspectorWindow : RdiStorageInspectorWindowBase
{
    private IContainer components;
    private StorageInspectorControl Inspector;

    public RdiStorageInspectorWindow()
    {
        InitializeComponent();

        // Assigned before Initialise so that layout and sort-order changes the tree reports can
        // already be saved.
        Inspector.SetUserSetting = SetUserSetting;
        // forceRefresh makes the control rebind and request storage data even if its address
        // already matches.
        Inspector.Initialise(GridAddress.Local, parentWindow: this, forceRefresh: true);
        Common.EventPiping.EventRouter.SubscribeTo<UiScalingChangedEvent>(uiScalingChanged);
    }

    private void uiScalingChanged(UiScalingChangedEvent obj)
    {
        Inspector.StorageTree.UiScaling = UiScaling;
        Inspector.BindToColors();
    }

    public override string Caption => "NCrunch RDI Storage Management";

    protected override void ApplySettings()
    {
        Inspector.ApplySettings();
    }

    protected override void Initialise()
    {
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The inspector takes the window's size and is anchored on all four sides, so it stretches
    /// with the window.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        AutoScaleMode = AutoScaleMode.Inherit;
        ClientSize = new Size(800, 450);
        Text = "RdiStorageInspectorWindow";
        Inspector = new StorageInspectorControl();
        Inspector.Name = "Inspector";
        Inspector.Width = Width;
        Inspector.Height = Height;
        Inspector.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        Controls.Add(Inspector);
        ResumeLayout(false);
        PerformLayout();
    }
}

public class RdiStorageInspectorWindowBase : DataAwareWindow<RdiStorageInspectorSynchroniser>
{
}
