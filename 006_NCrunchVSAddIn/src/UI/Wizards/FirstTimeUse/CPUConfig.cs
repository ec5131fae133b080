/*
 * A wizard page that lets the user split the machine's processor cores between the IDE and NCrunch
 * with one horizontal scroll bar, then saves that split as global settings. Each time the page
 * becomes active, the bar's range and position are rebuilt from the stored NCrunch core count.
 * Every bar movement recomputes both core labels. Pressing Next stores the IDE assignment and its
 * inverse for NCrunch, then reapplies processor affinity so the new split takes effect.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Client;
using nCrunch.Client.Settings;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Common.Threading;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.Properties;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;

public class CPUConfig : ExternalWizardPage
{
    private IContainer components;

    private Label HeaderLabel;

    private Label DescriptionLabel;

    private HScrollBar CPUBar;

    private Label IdeHeader;

    private Label NCrunchHeader;

    private Label VSCPUCores;

    private Label NCrunchCPUCores;

    private PictureBox NCrunchLogo;

    private Label label1;

    private LinkLabel GlobalConfigLink;

    public CPUConfig()
    {
        InitializeComponent();
        WizardNext += CPUConfig_WizardNext;
        // Under Rider the IDE-side heading names that IDE instead of the designer's default text.
        if (ServiceLocator.Get<IPackageServiceProvider>().IdeVersion == IDEVersion.RIDER)
            this.IdeHeader.Text = "JetBrains Rider";
    }

    private void CPUConfig_WizardNext(object sender, WizardPageEventArgs e)
    {
        nCrunch.Core.Settings.CPUCoreAssignment ideCoreDescriptor = this.getIdeCoreDescriptor();
        // The IDE assignment is saved first and the NCrunch one is derived from it by inversion,
        // so the two settings always come from the same bar position.
        ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToIde, new GlobalSettingsTarget()), ideCoreDescriptor);
        ServiceLocator.Get<IClientSettingsBlock>().SetSettingValue(new TargetedSetting(ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToNCrunch, new GlobalSettingsTarget()), ideCoreDescriptor.Invert());
        // Affinity is reapplied only after both settings are stored, so the threads pick up the
        // new split.
        ServiceLocator.Get<ICpuCoreAffinitiser>().ApplyProcessorAffinityToAllThreads();
    }

    private nCrunch.Core.Settings.CPUCoreAssignment getIdeCoreDescriptor()
    {
        // The bar value stands for NCrunch cores minus one, so the IDE gets the remainder: with 8
        // cores, Maximum is 7, and a value of 2 gives the IDE 5 cores.
        return nCrunch.Core.Settings.CPUCoreAssignment.FromNumberOfCores(this.CPUBar.Maximum - this.CPUBar.Value);
    }

    private void CPUConfig_SetActive(object sender, CancelEventArgs e)
    {
        this.SetWizardButtons(WizardButtons.Back | WizardButtons.Next);
        // Through the UI a WinForms scroll bar only reaches Maximum minus LargeChange plus one, so
        // with LargeChange 2 the user cannot drag the IDE down to zero cores.
        this.CPUBar.Maximum = nCrunch.Core.Settings.CPUCoreAssignment.NumberOfProcessorCores - 1;
        // Clamped because setting a scroll bar Value above Maximum throws, for example when the
        // stored count exceeds this machine's cores.
        this.CPUBar.Value = Math.Min(ServiceLocator.Get<ClientSettings>().CPUCoresAssignedToNCrunch.Get<nCrunch.Core.Settings.CPUCoreAssignment>().NumberOfCoresAssigned - 1, this.CPUBar.Maximum);
        this.refreshUI();
    }

    private void CPUBar_ValueChanged(object sender, EventArgs e) => this.refreshUI();

    private void refreshUI()
    {
        nCrunch.Core.Settings.CPUCoreAssignment ideCoreDescriptor = this.getIdeCoreDescriptor();
        int numberOfCoresAssigned1 = ideCoreDescriptor.Invert().NumberOfCoresAssigned;
        int numberOfCoresAssigned2 = ideCoreDescriptor.NumberOfCoresAssigned;
        // Appends an "s" only for counts above one.
        this.NCrunchCPUCores.Text = $"{numberOfCoresAssigned1} CPU Core{(numberOfCoresAssigned1 > 1 ? "s" : (object) string.Empty)}";
        this.VSCPUCores.Text = $"{numberOfCoresAssigned2} CPU Core{(numberOfCoresAssigned2 > 1 ? "s" : (object) string.Empty)}";
    }

    private void GlobalConfigLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        UrlOpenerHelper.OpenUrl("https://www.product.example/documentation/reference_global-configuration_cpu-cores-assigned");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.HeaderLabel = new Label();
        this.DescriptionLabel = new Label();
        this.CPUBar = new HScrollBar();
        this.IdeHeader = new Label();
        this.NCrunchHeader = new Label();
        this.VSCPUCores = new Label();
        this.NCrunchCPUCores = new Label();
        this.NCrunchLogo = new PictureBox();
        this.label1 = new Label();
        this.GlobalConfigLink = new LinkLabel();
        ((ISupportInitialize) this.NCrunchLogo).BeginInit();
        this.SuspendLayout();
        this.Sidebar.Size = new Size(0, 277);
        this.Sidebar.Visible = false;
        this.HeaderLabel.AutoSize = true;
        this.HeaderLabel.Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
        this.HeaderLabel.Location = new Point(42, 13);
        this.HeaderLabel.Name = "HeaderLabel";
        this.HeaderLabel.Size = new Size(190, 25);
        this.HeaderLabel.TabIndex = 1;
        this.HeaderLabel.Text = "CPU Configuration";
        this.DescriptionLabel.Location = new Point(44, 50);
        this.DescriptionLabel.Name = "DescriptionLabel";
        this.DescriptionLabel.Size = new Size(521, 52);
        this.DescriptionLabel.TabIndex = 2;
        this.DescriptionLabel.Text = "To avoid any interruption of your IDE, NCrunch works by dividing the load between different CPU cores.  Choose how you want to divide your cores between NCrunch and your IDE.";
        this.CPUBar.LargeChange = 2;
        this.CPUBar.Location = new Point(122, 135);
        this.CPUBar.Name = "CPUBar";
        this.CPUBar.Size = new Size(325, 30);
        this.CPUBar.TabIndex = 3;
        this.CPUBar.ValueChanged += new EventHandler(this.CPUBar_ValueChanged);
        this.IdeHeader.AutoSize = true;
        this.IdeHeader.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte) 0);
        this.IdeHeader.Location = new Point(38, 135);
        this.IdeHeader.Name = "IdeHeader";
        this.IdeHeader.Size = new Size(81, 13);
        this.IdeHeader.TabIndex = 4;
        this.IdeHeader.Text = "Visual Studio";
        this.NCrunchHeader.AutoSize = true;
        this.NCrunchHeader.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte) 0);
        this.NCrunchHeader.Location = new Point(468, 117);
        this.NCrunchHeader.Name = "NCrunchHeader";
        this.NCrunchHeader.Size = new Size(56, 13);
        this.NCrunchHeader.TabIndex = 5;
        this.NCrunchHeader.Text = "NCrunch";
        this.VSCPUCores.AutoSize = true;
        this.VSCPUCores.Location = new Point(44, 156);
        this.VSCPUCores.Name = "VSCPUCores";
        this.VSCPUCores.Size = new Size(68, 13);
        this.VSCPUCores.TabIndex = 6;
        this.VSCPUCores.Text = "2 CPU Cores";
        this.NCrunchCPUCores.AutoSize = true;
        this.NCrunchCPUCores.Location = new Point(463, 172);
        this.NCrunchCPUCores.Name = "NCrunchCPUCores";
        this.NCrunchCPUCores.Size = new Size(68, 13);
        this.NCrunchCPUCores.TabIndex = 7;
        this.NCrunchCPUCores.Text = "2 CPU Cores";
        this.NCrunchLogo.Image = (Image) Resources.crunchlogo;
        this.NCrunchLogo.Location = new Point(481, 135);
        this.NCrunchLogo.Name = "NCrunchLogo";
        this.NCrunchLogo.Size = new Size(33, 34);
        this.NCrunchLogo.TabIndex = 8;
        this.NCrunchLogo.TabStop = false;
        this.label1.AutoSize = true;
        this.label1.Location = new Point(44, 238);
        this.label1.Name = "label1";
        this.label1.Size = new Size(274, 13);
        this.label1.TabIndex = 10;
        this.label1.Text = "You can adjust your CPU core balance at any time in the";
        this.GlobalConfigLink.AutoSize = true;
        this.GlobalConfigLink.Location = new Point(314, 238);
        this.GlobalConfigLink.Name = "GlobalConfigLink";
        this.GlobalConfigLink.Size = new Size(102, 13);
        this.GlobalConfigLink.TabIndex = 11;
        this.GlobalConfigLink.TabStop = true;
        this.GlobalConfigLink.Text = "Global Configuration";
        this.GlobalConfigLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.GlobalConfigLink_LinkClicked);
        this.AutoScaleDimensions = new SizeF(6f, 13f);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.Controls.Add((Control) this.GlobalConfigLink);
        this.Controls.Add((Control) this.label1);
        this.Controls.Add((Control) this.NCrunchLogo);
        this.Controls.Add((Control) this.NCrunchCPUCores);
        this.Controls.Add((Control) this.VSCPUCores);
        this.Controls.Add((Control) this.NCrunchHeader);
        this.Controls.Add((Control) this.IdeHeader);
        this.Controls.Add((Control) this.DescriptionLabel);
        this.Controls.Add((Control) this.HeaderLabel);
        this.Controls.Add((Control) this.CPUBar);
        this.Name = nameof (CPUConfig);
        this.Size = new Size(594, 277);
        this.SetActive += new CancelEventHandler(this.CPUConfig_SetActive);
        this.Controls.SetChildIndex((Control) this.CPUBar, 0);
        this.Controls.SetChildIndex((Control) this.HeaderLabel, 0);
        this.Controls.SetChildIndex((Control) this.DescriptionLabel, 0);
        this.Controls.SetChildIndex((Control) this.IdeHeader, 0);
        this.Controls.SetChildIndex((Control) this.Sidebar, 0);
        this.Controls.SetChildIndex((Control) this.NCrunchHeader, 0);
        this.Controls.SetChildIndex((Control) this.VSCPUCores, 0);
        this.Controls.SetChildIndex((Control) this.NCrunchCPUCores, 0);
        this.Controls.SetChildIndex((Control) this.NCrunchLogo, 0);
        this.Controls.SetChildIndex((Control) this.label1, 0);
        this.Controls.SetChildIndex((Control) this.GlobalConfigLink, 0);
        ((ISupportInitialize) this.NCrunchLogo).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
