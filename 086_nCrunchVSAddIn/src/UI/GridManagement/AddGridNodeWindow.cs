/*
 * Dialog for adding or editing a grid node's host, TCP port, password and applies-to scope. The
 * caller sets the existing references and, when editing, the reference to edit, then shows the
 * form. OnShown fills the fields for either add or edit mode. OK validates the input and closes
 * with DialogResult.OK, after which GetGridServerReference builds the result from the fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using nCrunch.Client.Grid;
using nCrunch.Client.Synchronisation;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.Core.Grid;

namespace nCrunch.VSAddIn.UI.GridManagement
{
	public class AddGridNodeWindow : Form
	{
		const ushort DefaultPortNumber = 41141;
		/// <summary>
		/// This mask is shown in place of a stored password when editing. GetGridServerReference
		/// turns it back into the original access key.
		/// </summary>
		const string EditablePasswordFieldMask = "**********";

		IList<AppliedGridServerReference> existingConfiguredServerReferences;
		AppliedGridServerReference referenceToEdit;

		IContainer components;
		Label lblHost;
		TextBox txtHost;
		TextBox txtPort;
		Label lblPort;
		Button btnOK;
		Button btnCancel;
		Label lblPassword;
		TextBox txtPassword;
		Label lblDefaultPort;
		Label lblAppliesTo;
		ComboBox comboBoxAppliesTo;

		public AddGridNodeWindow()
		{
			InitializeComponent();

			if (ServiceLocator.Get<ISolution>().IsOpen)
			{
				// Enum.GetNames lists the names in order of underlying value. SelectedIndex is
				// later cast straight to GridServerAppliesTo, so the list position must equal the
				// enum value.
				comboBoxAppliesTo.Items.AddRange(Enum.GetNames(typeof(GridServerAppliesTo)).Select(StringExtensions.ExtendCamelCase).Cast<object>().ToArray());
			}
			else
			{
				// With no solution open, ThisComputer is the only choice offered.
				comboBoxAppliesTo.Items.Add(StringExtensions.ExtendCamelCase(GridServerAppliesTo.ThisComputer.ToString()));
			}
		}

		public void SetColors(LightweightColor foreColor, LightweightColor backColor)
		{
			ForeColor = System.Drawing.Color.FromArgb(foreColor.ToArgb());
			BackColor = System.Drawing.Color.FromArgb(backColor.ToArgb());

			foreach (var control in Controls.OfType<TextBox>().Cast<Control>().Concat(Controls.OfType<ComboBox>().Cast<Control>()))
			{
				control.ForeColor = ForeColor;
				control.BackColor = BackColor;
			}

			foreach (var button in Controls.OfType<Button>())
			{
				button.ForeColor = ForeColor;
				button.BackColor = BackColor;
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			// A null referenceToEdit means add mode, which uses the defaults and a placeholder
			// host.
			if (referenceToEdit == null)
			{
				txtPort.Text = DefaultPortNumber.ToString();
				txtHost.Text = "(host name or IP address)";
				txtPassword.Text = string.Empty;
				comboBoxAppliesTo.SelectedIndex = 0;
				Text = "Add Grid Node";
			}
			else
			{
				txtHost.Text = referenceToEdit.Address.HostOrIp;
				txtPort.Text = referenceToEdit.Address.Port.ToString();
				txtPassword.Text = EditablePasswordFieldMask;
				comboBoxAppliesTo.SelectedIndex = (int)referenceToEdit.AppliesTo;
				Text = "Edit Grid Node";
			}

			lblDefaultPort.Text = "(Default port is " + DefaultPortNumber + ")";
			txtHost.Focus();
			txtHost.SelectAll();
		}

		void OKButton_Click(object sender, EventArgs e)
		{
			// The placeholder text counts as an empty host.
			if (txtHost.Text.Length == 0 || txtHost.Text == "(host name or IP address)")
			{
				MessageBox.Show("You must specify the name or IP address of a valid grid node.", "Add Grid Node", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				txtHost.Focus();
				return;
			}

			ushort result;
			// TryParse rejects ports outside 0–65535 and non-numeric text. This ensures the
			// ushort.Parse inside GetGridServerReference succeeds.
			if (!ushort.TryParse(txtPort.Text, out result))
			{
				MessageBox.Show("You must specify the TCP port that the grid node is operating on.", "Add Grid Node", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				txtPort.Focus();
				return;
			}

			// SetExistingConfiguredServerReferences has to be called first, or this line
			// dereferences null. Duplicates are detected by comparing addresses only.
			if (existingConfiguredServerReferences.Select(x => x.Address).Contains(GetGridServerReference().Address))
			{
				MessageBox.Show("This grid node has already been added", "Add Grid Node", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				txtHost.Focus();
				return;
			}

			DialogResult = DialogResult.OK;
			Close();
		}

		void CancelButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		public void SetExistingConfiguredServerReferences(IList<AppliedGridServerReference> references)
		{
			existingConfiguredServerReferences = references;
		}

		public AppliedGridServerReference GetGridServerReference()
		{
			var passwordToUse = txtPassword.Text;

			// An unchanged mask keeps the stored access key. This depends on referenceToEdit being
			// set, which happens only in edit mode.
			if (passwordToUse == EditablePasswordFieldMask)
			{
				passwordToUse = referenceToEdit.AccessKey;
			}
			else
			{
				passwordToUse = passwordToUse.IsEmptyOrNull() ? string.Empty : passwordToUse;
			}

			return new AppliedGridServerReference(new GridAddress(txtHost.Text, ushort.Parse(txtPort.Text)), passwordToUse, (GridServerAppliesTo)comboBoxAppliesTo.SelectedIndex);
		}

		void InitializeNodeOnKeyPress(object sender, KeyPressEventArgs e)
		{
			// Character 13 is Enter, so pressing Enter in any of the three text boxes runs the
			// same validation as the OK button.
			if (e.KeyChar == 13)
			{
				e.Handled = true;
				OKButton_Click(sender, null);
			}
		}

		public void SetReferenceToEdit(AppliedGridServerReference gridServerReference)
		{
			referenceToEdit = gridServerReference;
		}

		public GridServerAppliesTo GetAppliesTo()
		{
			return GridServerAppliesTo.ThisComputer;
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
		/// Lays out the controls and wires Enter key handling on the three text boxes, plus the OK
		/// and Cancel click handlers.
		/// </summary>
		void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(AddGridNodeWindow));
			lblHost = new Label();
			txtHost = new TextBox();
			txtPort = new TextBox();
			lblPort = new Label();
			btnOK = new Button();
			btnCancel = new Button();
			lblPassword = new Label();
			txtPassword = new TextBox();
			lblDefaultPort = new Label();
			lblAppliesTo = new Label();
			comboBoxAppliesTo = new ComboBox();
			SuspendLayout();

			lblHost.AutoSize = true;
			lblHost.Location = new System.Drawing.Point(12, 11);
			lblHost.Name = "lblHost";
			lblHost.Size = new System.Drawing.Size(79, 13);
			lblHost.TabIndex = 0;
			lblHost.Text = "Host name / IP:";

			txtHost.BorderStyle = BorderStyle.FixedSingle;
			txtHost.Location = new System.Drawing.Point(106, 8);
			txtHost.MaxLength = 100;
			txtHost.Name = "txtHost";
			txtHost.Size = new System.Drawing.Size(197, 20);
			txtHost.TabIndex = 1;
			txtHost.KeyPress += InitializeNodeOnKeyPress;

			txtPort.BorderStyle = BorderStyle.FixedSingle;
			txtPort.Location = new System.Drawing.Point(106, 40);
			txtPort.MaxLength = 5;
			txtPort.Name = "txtPort";
			txtPort.Size = new System.Drawing.Size(66, 20);
			txtPort.TabIndex = 2;
			txtPort.KeyPress += InitializeNodeOnKeyPress;

			lblPort.AutoSize = true;
			lblPort.Location = new System.Drawing.Point(12, 43);
			lblPort.Name = "lblPort";
			lblPort.Size = new System.Drawing.Size(50, 13);
			lblPort.TabIndex = 2;
			lblPort.Text = "TCP Port:";

			btnOK.FlatStyle = FlatStyle.Flat;
			btnOK.Location = new System.Drawing.Point(59, 142);
			btnOK.Name = "btnOK";
			btnOK.Size = new System.Drawing.Size(98, 24);
			btnOK.TabIndex = 5;
			btnOK.Text = "OK";
			btnOK.UseVisualStyleBackColor = true;
			btnOK.Click += OKButton_Click;

			btnCancel.FlatStyle = FlatStyle.Flat;
			btnCancel.Location = new System.Drawing.Point(163, 142);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new System.Drawing.Size(98, 24);
			btnCancel.TabIndex = 6;
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = true;
			btnCancel.Click += CancelButton_Click;

			lblPassword.AutoSize = true;
			lblPassword.Location = new System.Drawing.Point(12, 75);
			lblPassword.Name = "Password";
			lblPassword.Size = new System.Drawing.Size(53, 13);
			lblPassword.TabIndex = 6;
			lblPassword.Text = "Password";

			txtPassword.BorderStyle = BorderStyle.FixedSingle;
			txtPassword.Location = new System.Drawing.Point(106, 72);
			txtPassword.MaxLength = 100;
			txtPassword.Name = "txtPassword";
			txtPassword.Size = new System.Drawing.Size(197, 20);
			txtPassword.TabIndex = 3;
			txtPassword.UseSystemPasswordChar = true;
			txtPassword.KeyPress += InitializeNodeOnKeyPress;

			lblDefaultPort.AutoSize = true;
			lblDefaultPort.Location = new System.Drawing.Point(183, 42);
			lblDefaultPort.Name = "lblDefaultPort";
			lblDefaultPort.Size = new System.Drawing.Size(92, 13);
			lblDefaultPort.TabIndex = 7;
			lblDefaultPort.Text = "(Default port)";

			lblAppliesTo.AutoSize = true;
			lblAppliesTo.Location = new System.Drawing.Point(12, 107);
			lblAppliesTo.Name = "lblAppliesTo";
			lblAppliesTo.Size = new System.Drawing.Size(57, 13);
			lblAppliesTo.TabIndex = 8;
			lblAppliesTo.Text = "Applies to:";

			comboBoxAppliesTo.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBoxAppliesTo.FlatStyle = FlatStyle.Flat;
			comboBoxAppliesTo.FormattingEnabled = true;
			comboBoxAppliesTo.Location = new System.Drawing.Point(106, 104);
			comboBoxAppliesTo.Name = "comboBoxAppliesTo";
			comboBoxAppliesTo.Size = new System.Drawing.Size(197, 21);
			comboBoxAppliesTo.TabIndex = 4;

			AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(314, 178);
			Controls.Add(comboBoxAppliesTo);
			Controls.Add(lblAppliesTo);
			Controls.Add(lblDefaultPort);
			Controls.Add(txtPassword);
			Controls.Add(lblPassword);
			Controls.Add(btnCancel);
			Controls.Add(btnOK);
			Controls.Add(txtPort);
			Controls.Add(lblPort);
			Controls.Add(txtHost);
			Controls.Add(lblHost);
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "AddGridNodeWindow";
			SizeGripStyle = SizeGripStyle.Hide;
			Text = "Add Grid Node";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
