/*
 * The dialog that runs the first-time setup wizard. It adds the start page, the CPU split page and
 * the thread page, then the finish page. The CPU page is included only on machines with more than
 * two cores. Closing the form hands over to the workflow helper. The form centres itself on its
 * parent each time it is shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Core.Settings;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.VSAddIn.UI.Wizards.NCrunchWorkflow;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse;

internal class FirstTimeUseWizard : WizardSheet
{
    private IContainer components;

    public FirstTimeUseWizard()
    {
        this.InitializeComponent();
        this.Pages.Add(new FirstTimeSolutionUse.Start());
        // With two or fewer cores there is too little to divide, so the CPU split page is skipped.
        if (CPUCoreAssignment.NumberOfProcessorCores > 2)
            this.Pages.Add(new CPUConfig());
        this.Pages.Add(new MaxBackgroundThreadsConfig());
        // (A MemoryUtilisationConfig page was added here; that page stands in no part.)
        this.Pages.Add(new Finish());
        // FormClosed fires for any close, whether by Finish or by cancelling, so completion
        // handling always runs.
        this.FormClosed += new FormClosedEventHandler(this.FirstTimeUseWizard_FormClosed);
    }

    private void FirstTimeUseWizard_FormClosed(object sender, FormClosedEventArgs e)
    {
        new WizardWorkflowAid().HandleWizardCompletion();
    }

    private void FirstTimeUseWizard_VisibleChanged(object sender, EventArgs e)
    {
        if (!this.Visible)
            return;
        // Runs only when the form turns visible, not when it is hidden.
        this.CenterToParent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof (FirstTimeUseWizard));
        this.SuspendLayout();
        this.AutoScaleBaseSize = new Size(5, 13);
        this.ClientSize = new Size(384, 141);
        this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        this.Icon = (Icon) componentResourceManager.GetObject("$this.Icon");
        this.Name = "FirstTimeUseWizard";
        this.Text = "First Time Crunch";
        this.VisibleChanged += new EventHandler(this.FirstTimeUseWizard_VisibleChanged);
        this.ResumeLayout(false);
    }
}
