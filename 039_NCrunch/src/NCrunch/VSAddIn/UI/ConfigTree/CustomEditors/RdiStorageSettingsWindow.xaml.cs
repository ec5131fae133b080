/*
 * Dialog that edits a copy of RDI storage settings. The list has one entry per storage directory,
 * at the same index as in Directories, and the fields below edit the selected directory.
 * Selecting, creating and deleting entries go through bindToDirectory, which enables and fills the
 * fields. Each field writes back when it loses focus and turns red on bad input; Settings exposes
 * the edited copy.
 */
using nCrunch.Core.RuntimeDataInspection.Storage;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace NCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    /// <summary>
    /// Interaction logic for RdiStorageSettingsWindow.xaml
    /// </summary>
    public partial class RdiStorageSettingsWindow
    {
        private RdiStorageSettings _storageSettings;
        private RdiStorageDirectory _selectedDirectory;
       
        public RdiStorageSettingsWindow(RdiStorageSettings storageSettings)
        {
            InitializeComponent();

            // Works on Clone() of the given settings rather than on the caller's object; null
            // starts from new, empty settings.
            if (storageSettings == null)
                _storageSettings = new RdiStorageSettings();
            else
                _storageSettings = storageSettings.Clone();

            StorageDirectoryList.SelectedIndex = 0;
            rebind();
            // Binds the first directory, or binds none and disables the fields when there are no
            // directories.
            bindToDirectory(_storageSettings.Directories.Count > 0 ? _storageSettings.Directories[0] : null);
        }

        private void rebind()
        {
            // The selection index is saved because clearing the items resets it. With three
            // entries and index 2 selected, deleting one leaves two items, and since 2 <= 2 the
            // fields are unbound before the index is restored.
            var currentSelection = StorageDirectoryList.SelectedIndex;

            StorageDirectoryList.Items.Clear();

            foreach (var directory in _storageSettings.Directories)
            {
                if (directory.StoragePath == null)
                {
                    StorageDirectoryList.Items.Add("(default)");
                    continue;
                }

                StorageDirectoryList.Items.Add(directory.StoragePath.AbsolutePath);
            }

            if (StorageDirectoryList.Items.Count <= currentSelection)
                bindToDirectory(null);

            StorageDirectoryList.SelectedIndex = currentSelection;
        }

        private void refreshSelection()
        {
            // No selection (index -1) disables the fields; any other index maps directly into
            // Directories.
            if (StorageDirectoryList.SelectedIndex < 0)
            {
                bindToDirectory(null);
                return;
            }

            bindToDirectory(_storageSettings.Directories[StorageDirectoryList.SelectedIndex]);
        }

        private void StorageDirectoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            refreshSelection();
        }

        private void bindToDirectory(RdiStorageDirectory directory)
        {
            _selectedDirectory = directory;
            DeleteButton.IsEnabled = _selectedDirectory != null;

            // With no directory bound, every child of PathValues is disabled and the old values
            // stay in the text boxes.
            if (directory == null)
            {
                foreach (var component in PathValues.Children)
                    ((UIElement) component).IsEnabled = false;
                return;
            }

            foreach (var component in PathValues.Children)
                ((UIElement)component).IsEnabled = true;

            PathText.Text = _selectedDirectory.StoragePath == null ? string.Empty : _selectedDirectory.StoragePath.AbsolutePath;
            DataLimitText.Text = _selectedDirectory.DataLimitInMB.ToString();
            DataPruningThreshold.Text = _selectedDirectory.DataPruningThresholdPercentage.ToString();
            ReservedDiskSpaceText.Text = _selectedDirectory.ReservedDiskSpaceInMB.ToString();

            var selectedIndex = _storageSettings.Directories.IndexOf(_selectedDirectory);
            StorageDirectoryList.SelectedIndex = selectedIndex;
        }

        public RdiStorageSettings Settings => _storageSettings;

        private void CreateNewButton_Click(object sender, RoutedEventArgs e)
        {
            // A new entry starts at a fixed default path and is added to both Directories and the
            // list, so their indices stay aligned.
            var newStorageBackend = new RdiStorageDirectory(DirectoryPath.FromAbsolutePath(@"C:\RDIStorage"));

            _storageSettings.Directories.Add(newStorageBackend);
            StorageDirectoryList.Items.Add(newStorageBackend.StoragePath.AbsolutePath);
            bindToDirectory(newStorageBackend);
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (StorageDirectoryList.SelectedIndex >= _storageSettings.Directories.Count)
                return;

            if (_storageSettings.Directories.Count == 0)
                return;

            _storageSettings.Directories.RemoveAt(StorageDirectoryList.SelectedIndex);
            // After the removal, the list is rebuilt from Directories and the fields are rebound
            // to the entry now at the selected position.
            rebind();
            refreshSelection();
        }

        private void updatePath()
        {
            DirectoryPath newPath = null;

            // If FromAbsolutePath throws, the text turns red and the directory keeps its old path.
            try
            {
                newPath = DirectoryPath.FromAbsolutePath(PathText.Text);
            }
            catch
            {
                PathText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0, 00));
                return;
            }

            // On success the text is normalized to the parsed absolute path and reset to black.
            // The path is then stored on the directory and copied into the list entry.
            PathText.Text = newPath == null ? string.Empty : newPath.AbsolutePath;
            PathText.Foreground = new SolidColorBrush(Color.FromRgb(0x0, 0x0, 0x0));

            _selectedDirectory.StoragePath = newPath;

            var currentSelectedIndex = StorageDirectoryList.SelectedIndex;
            StorageDirectoryList.Items[StorageDirectoryList.SelectedIndex] = PathText.Text;
            StorageDirectoryList.SelectedIndex = currentSelectedIndex;
        }

        private void PathText_LostFocus(object sender, RoutedEventArgs e)
        {
            updatePath();
        }

        /// <summary>
        /// Parses the text as an unsigned integer, applies the optional check, and calls setter
        /// only when both pass. Otherwise the text turns red and the directory keeps its old value;
        /// for example, -5 fails the parse and 150 fails the pruning threshold's 100 limit.
        /// </summary>
        private void tryParseSettingValue(System.Windows.Controls.TextBox field, Action<uint> setter, Func<uint, bool> validationCondition = null)
        {
            if (uint.TryParse(field.Text, out var newValue))
            {
                if (validationCondition == null || validationCondition(newValue))
                {
                    setter(newValue);
                    field.Foreground = new SolidColorBrush(Color.FromRgb(0x0, 0x0, 0x0));
                    return;
                }
            }

            field.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0, 00));
        }

        private void DataLimitText_LostFocus(object sender, RoutedEventArgs e)
        {
            tryParseSettingValue((System.Windows.Controls.TextBox) sender, value => _selectedDirectory.DataLimitInMB = value);
        }

        private void DataPruningThreshold_LostFocus(object sender, RoutedEventArgs e)
        {
            tryParseSettingValue((System.Windows.Controls.TextBox)sender, value => _selectedDirectory.DataPruningThresholdPercentage = value, value => value <= 100);
        }

        private void ReservedDiskSpaceText_LostFocus(object sender, RoutedEventArgs e)
        {
            tryParseSettingValue((System.Windows.Controls.TextBox)sender, value => _selectedDirectory.ReservedDiskSpaceInMB = value);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings were already changed field by field, so Save only closes with a true
            // result, and Cancel reports false with the copy possibly edited.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetPathButton_Click(object sender, RoutedEventArgs e)
        {
            // The folder picker opens at the current path text, and a chosen folder goes through
            // updatePath just like a typed one.
            var fbd = new System.Windows.Forms.FolderBrowserDialog {SelectedPath = PathText.Text};

            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathText.Text = fbd.SelectedPath;
                updatePath();
            }
        }
    }
}
