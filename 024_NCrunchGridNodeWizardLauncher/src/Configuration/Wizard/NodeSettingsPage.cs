using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Settings;
using nCrunch.Core.Settings;
using nCrunch.TestExecution;
using nCrunch.VSAddIn.UI.Wizards.Framework;

namespace NCrunch.GridNode.Configuration.Wizard
{
    /// <summary>
    /// A page of the node configuration wizard with one field per setting: a check box for a
    /// yes/no setting, otherwise a text box with the setting's text form. The fields show the
    /// node's current values. Moving on (Next or Finish) parses them and writes them into the
    /// node's settings block; a value equal to the setting's default, or an empty field, is
    /// written as no value, so the node keeps following the default. A field that does not parse
    /// keeps the wizard on the page.
    /// </summary>
    public class NodeSettingsPage : WizardPage
    {
        private readonly IDictionary<ISetting, Control> _fieldsBySetting = new Dictionary<ISetting, Control>();
        private readonly ToolTip _toolTip = new ToolTip();

        public NodeSettingsPage(string title, params ISetting[] settings)
        {
            Name = title.Replace(" ", "");
            Size = new Size(594, 365);
            Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft Sans Serif", 15.75f, FontStyle.Regular, GraphicsUnit.Point, 0),
                Location = new Point(21, 12),
                Text = title
            });

            NextRowTop = 58;
            foreach (var setting in settings)
                addField(setting);

            SetActive += NodeSettingsPage_SetActive;
            WizardNext += (sender, e) => e.Cancel = !applySettings();
            WizardFinish += (sender, e) => e.Cancel = !applySettings();
        }

        /// <summary>
        /// Where the next control goes down the page.
        /// </summary>
        protected int NextRowTop { get; set; }

        private void addField(ISetting setting)
        {
            var value = ServiceLocator.Get<SettingsEngine>().GetSettingValue(setting);
            Control field;
            if (setting.ValueType == typeof(bool))
            {
                field = new CheckBox { AutoSize = true, Checked = (bool)value, Location = new Point(18, NextRowTop), Text = setting.Name };
            }
            else
            {
                Controls.Add(new Label { AutoSize = true, Location = new Point(15, NextRowTop + 3), Text = setting.Name });
                field = new TextBox { Location = new Point(270, NextRowTop), Size = new Size(300, 20), Text = setting.ConvertSettingValueToString(value) ?? "" };

                // Capabilities are one string each; the editor shows them a line apiece.
                if (setting.ValueType == typeof(CapabilitySet))
                {
                    field.Width = 220;
                    var editButton = new Button { Location = new Point(495, NextRowTop - 1), Size = new Size(75, 22), Text = "&Edit..." };
                    editButton.Click += (sender, e) => editCapabilities(setting, (TextBox)field);
                    Controls.Add(editButton);
                }
            }

            field.Name = setting.Id;
            _toolTip.SetToolTip(field, setting.Description);
            Controls.Add(field);
            _fieldsBySetting[setting] = field;
            NextRowTop += 30;
        }

        private void editCapabilities(ISetting setting, TextBox field)
        {
            try
            {
                field.Text = setting.ConvertSettingValueToString(showCapabilitiesEditor((CapabilitySet)readField(setting, field) ?? new CapabilitySet()));
            }
            catch (Exception e)
            {
                // Also where a machine without WPF ends up: the editor's assembly load fails when
                // showCapabilitiesEditor is compiled.
                MessageBox.Show(this, e.Message, setting.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A cancelled editor gives back the set it was shown.
        /// </summary>
        private static CapabilitySet showCapabilitiesEditor(CapabilitySet capabilities)
        {
            var window = new CapabilitiesEditorWindow(capabilities);
            window.ShowDialog();
            return window.Capabilities;
        }

        private static object readField(ISetting setting, Control field)
        {
            var checkBox = field as CheckBox;
            if (checkBox != null)
                return checkBox.Checked;

            var text = field.Text.Trim();
            return text.Length == 0 ? null : setting.ParseSettingValueString(text);
        }

        /// <summary>
        /// Every field is read before any is written, so a page is stored whole or not at all.
        /// </summary>
        private bool applySettings()
        {
            var valuesBySetting = new Dictionary<ISetting, object>();
            foreach (var field in _fieldsBySetting)
            {
                try
                {
                    valuesBySetting[field.Key] = readField(field.Key, field.Value);
                }
                catch (Exception e)
                {
                    var reason = e is SettingParseException ? "" : "\r\n\r\n" + e.Message;
                    MessageBox.Show(this, "'" + field.Value.Text + "' is not a valid value for '" + field.Key.Name + "'." + reason, GetWizard()?.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    field.Value.Focus();
                    return false;
                }
            }

            var settingsBlock = ServiceLocator.Get<GridNodeSettingsBlock>();
            foreach (var value in valuesBySetting)
                settingsBlock.SetSettingValue(value.Key, Equals(value.Value, value.Key.GetDefaultValue()) ? null : value.Value);

            return true;
        }

        private void NodeSettingsPage_SetActive(object sender, CancelEventArgs e)
        {
            var pages = GetWizard().Pages;
            var index = pages.IndexOf(this);
            SetWizardButtons((index > 0 ? WizardButtons.Back : WizardButtons.None) | (index == pages.Count - 1 ? WizardButtons.Finish : WizardButtons.Next));
        }
    }
}
