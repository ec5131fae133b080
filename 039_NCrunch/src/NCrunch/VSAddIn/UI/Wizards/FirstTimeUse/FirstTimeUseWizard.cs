/*
 * Builds the first-time-use wizard as an ordered set of pages that runs from Start to Finish. The
 * page set is decided once, in the constructor, from the processor core count. Closing the form by
 * any route hands off to a workflow helper for completion handling, and the window centres itself
 * on its parent each time it is shown.
 */
using System;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI.Wizards.Framework;
using nCrunch.Core.Settings;

namespace nCrunch.VSAddIn.UI.Wizards.FirstTimeUse
{
    internal class FirstTimeUseWizard : WizardSheet
    {
        private System.ComponentModel.IContainer components;

        public FirstTimeUseWizard()
        {
            InitializeComponent();

            Pages.Add(new Start());

            // The CPU page is included only above two cores. With 2 cores the wizard has four
            // pages (Start, MaxBackgroundThreads, MemoryUtilisation, Finish); with 4 cores it has
            // five.
            if (CPUCoreAssignment.NumberOfProcessorCores > 2)
            {
                Pages.Add(new CPUConfig());
            }

            Pages.Add(new MaxBackgroundThreadsConfig());
            Pages.Add(new MemoryUtilisationConfig());

            Pages.Add(new Finish());

            FormClosed += FirstTimeUseWizard_FormClosed;
        }

        /// <summary>
        /// FormClosed is raised however the form is closed, so completion handling runs after every
        /// close, not only after Finish.
        /// </summary>
        private void FirstTimeUseWizard_FormClosed(object sender, FormClosedEventArgs e)
        {
            WizardWorkflowAid workflowAid = new WizardWorkflowAid();
            workflowAid.HandleWizardCompletion();
        }

        private void FirstTimeUseWizard_VisibleChanged(object sender, EventArgs e)
        {
            // VisibleChanged also fires when the form hides, so centring is limited to becoming
            // visible.
            if (Visible)
                CenterToParent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FirstTimeUseWizard));
            SuspendLayout();
            //
            // FirstTimeUseWizard
            //
            AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            ClientSize = new System.Drawing.Size(384, 141);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "FirstTimeUseWizard";
            Text = "First Time Crunch";
            VisibleChanged += new EventHandler(FirstTimeUseWizard_VisibleChanged);
            ResumeLayout(false);
        }
    }
}
