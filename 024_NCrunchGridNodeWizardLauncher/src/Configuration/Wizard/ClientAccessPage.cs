using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Core.Settings;
using nCrunch.GridNode;

namespace NCrunch.GridNode.Configuration.Wizard
{
    /// <summary>
    /// What clients need to connect to this node. An invitation carries the node's address, the
    /// hash of the node identity's public key and the client access key; the access key can be
    /// replaced, after which clients need a new invitation.
    /// </summary>
    public class ClientAccessPage : NodeSettingsPage
    {
        public ClientAccessPage() : base("Client Access")
        {
            Controls.Add(new Label
            {
                Location = new Point(15, NextRowTop),
                Size = new Size(555, 80),
                Text = "Clients connect to this node with a connection invitation, which holds the node's address and listening port, " +
                       "the node's identity and its client access key.  Copy an invitation and import it on each client.  Invitations " +
                       "are private: anyone holding one can use this node.\r\n\r\nResetting the access key locks out every client " +
                       "holding an earlier invitation."
            });

            var copyInvitationButton = new Button { Location = new Point(15, NextRowTop + 100), Size = new Size(200, 31), Text = "Copy connection &invitation" };
            copyInvitationButton.Click += CopyInvitationButton_Click;
            Controls.Add(copyInvitationButton);

            var resetAccessKeyButton = new Button { Location = new Point(230, NextRowTop + 100), Size = new Size(200, 31), Text = "&Reset access key" };
            resetAccessKeyButton.Click += ResetAccessKeyButton_Click;
            Controls.Add(resetAccessKeyButton);
        }

        private void CopyInvitationButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The port and encryption chosen on the first page are in the settings block once
                // the user has moved past it, so the settings read them.
                var gridNodeSettings = ServiceLocator.Get<GridNodeSettings>();
                Clipboard.SetText(GridNodeIdentity.CreateInvitation(Environment.MachineName, gridNodeSettings.ListeningPort.Get(), GridNodeIdentity.DefaultKeyName, gridNodeSettings.UseEncryption.Get()));
                MessageBox.Show(this, "The connection invitation is on the clipboard.  Import it on each client that should use this node.", GetWizard()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to create a connection invitation: " + ex.Message, GetWizard()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ResetAccessKeyButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Clients holding an invitation copied before the reset will no longer be able to connect.  Reset the access key?", GetWizard()?.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                GridNodeAccessKey.Reset(GridNodeIdentity.DefaultKeyName);
                MessageBox.Show(this, "The access key has been reset.  Copy a new connection invitation for each client.", GetWizard()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to reset the access key: " + ex.Message, GetWizard()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
