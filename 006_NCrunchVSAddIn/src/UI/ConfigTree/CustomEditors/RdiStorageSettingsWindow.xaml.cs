/*
 * Dialog that edits runtime data inspection storage directories: the path, the data limit, the
 * pruning percentage and the reserved disk space of each. It works on a clone of the given
 * settings, which the caller reads back through Settings. The list box mirrors Directories index
 * for index. Each field writes back on LostFocus and turns red on invalid input.
 */
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Core.RuntimeDataInspection.Storage;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using SysService = System.Windows.Forms;

namespace NCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	/// <summary>
	/// Interaction logic for RdiStorageSettingsWindow.xaml
	/// </summary>
	public partial class RdiStorageSettingsWindow : Window
	{
		public RdiStorageSettingsWindow(RdiStorageSettings storageSettings)
		{
			InitializeComponent();

			// A null argument starts from default settings.
			_storageSettings = storageSettings == null ? new RdiStorageSettings() : storageSettings.Clone();
			StorageDirectoryList.SelectedIndex = 0;

			rebind();
			bindToDirectory(_storageSettings.Directories.Count > 0 ? _storageSettings.Directories[0] : null);
		}

		/// <summary>
		/// Refills the list, showing "(default)" for a null path, and restores the previous index.
		/// If that index now lies past the end, the fields are disabled first.
		/// </summary>
		private void rebind()
		{
			var index = StorageDirectoryList.SelectedIndex;

			StorageDirectoryList.Items.Clear();
			foreach (var directory in _storageSettings.Directories)
			{
				if (directory.StoragePath == null)
					StorageDirectoryList.Items.Add("(default)");
				else
					StorageDirectoryList.Items.Add(directory.StoragePath.AbsolutePath);
			}

			if (StorageDirectoryList.Items.Count <= index)
				bindToDirectory(null);

			StorageDirectoryList.SelectedIndex = index;
		}

		/// <summary>
		/// Relies on the list and Directories sharing indexes.
		/// </summary>
		private void refreshSelection()
		{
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

		/// <summary>
		/// Syncing the list selection can raise SelectionChanged, which re-enters this method once
		/// through refreshSelection with the same directory.
		/// </summary>
		private void bindToDirectory(RdiStorageDirectory directory)
		{
			_selectedDirectory           = directory;
			DeleteButton.IsEnabled       = _selectedDirectory != null;

			if (directory == null)
			{
				foreach (var pathValue in PathValues.Children)
					((UIElement) pathValue).IsEnabled = false;
				return;
			}

			foreach (var pathValue in PathValues.Children)
				((UIElement) pathValue).IsEnabled = true;

			PathText.Text                   = _selectedDirectory.StoragePath == null ? string.Empty : _selectedDirectory.StoragePath.AbsolutePath;
			DataLimitText.Text              = _selectedDirectory.DataLimitInMB.ToString();
			DataPruningThreshold.Text       = _selectedDirectory.DataPruningThresholdPercentage.ToString();
			ReservedDiskSpaceText.Text      = _selectedDirectory.ReservedDiskSpaceInMB.ToString();

			var selectedIndex               = _storageSettings.Directories.IndexOf(_selectedDirectory);
			StorageDirectoryList.SelectedIndex   = selectedIndex;
		}

		public RdiStorageSettings Settings => _storageSettings;

		private void CreateNewButton_Click(object sender, RoutedEventArgs e)
		{
			// New entries are appended to both Directories and the list, which keeps their indexes
			// aligned.
			var newDirectory = new RdiStorageDirectory(DirectoryPath.FromAbsolutePath(@"C:\RDIStorage"));

			_storageSettings.Directories.Add(newDirectory);
			StorageDirectoryList.Items.Add(newDirectory.StoragePath.AbsolutePath);

			bindToDirectory(newDirectory);
		}

		private void DeleteButton_Click(object sender, RoutedEventArgs e)
		{
			if (StorageDirectoryList.SelectedIndex >= _storageSettings.Directories.Count)
				return;

			if (_storageSettings.Directories.Count == 0)
				return;

			_storageSettings.Directories.RemoveAt(StorageDirectoryList.SelectedIndex);

			rebind();
			refreshSelection();
		}

		/// <summary>
		/// On a parse failure the text turns red and the directory keeps its old path. On success
		/// the text is normalised, a null result becomes empty, and the list entry is replaced with
		/// the index saved and set back.
		/// </summary>
		private void updatePath()
		{
			DirectoryPath targetPath = null;
			try
			{
				targetPath = DirectoryPath.FromAbsolutePath(PathText.Text);
			}
			catch
			{
				PathText.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x00, 0x00));
				return;
			}

			PathText.Text                                       = targetPath == null ? string.Empty : targetPath.AbsolutePath;
			PathText.Foreground                                 = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
			_selectedDirectory.StoragePath                      = targetPath;
			var selectedIndex                                   = StorageDirectoryList.SelectedIndex;
			StorageDirectoryList.Items[StorageDirectoryList.SelectedIndex] = PathText.Text;
			StorageDirectoryList.SelectedIndex                  = selectedIndex;
		}

		private void PathText_LostFocus(object sender, RoutedEventArgs e)
		{
			updatePath();
		}

		/// <summary>
		/// Stores a value only if it parses as uint and passes the optional check. For example,
		/// "-5" and "abc" fail to parse, and "150" fails the pruning check of at most 100, so each
		/// leaves the text red and the value unchanged.
		/// </summary>
		private void tryParseSettingValue(TextBox field, Action<uint> setter, Func<uint, bool> validationCondition = null)
		{
			uint value;
			if (uint.TryParse(field.Text, out value))
			{
				if (validationCondition == null || validationCondition(value))
				{
					setter(value);
					field.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
					return;
				}
			}

			field.Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x00, 0x00));
		}

		private void DataLimitText_LostFocus(object sender, RoutedEventArgs e)
		{
			tryParseSettingValue((TextBox) sender, (value) => _selectedDirectory.DataLimitInMB = value);
		}

		private void DataPruningThreshold_LostFocus(object sender, RoutedEventArgs e)
		{
			tryParseSettingValue((TextBox) sender, (value) => _selectedDirectory.DataPruningThresholdPercentage = value, (value) => value <= 100);
		}

		private void ReservedDiskSpaceText_LostFocus(object sender, RoutedEventArgs e)
		{
			tryParseSettingValue((TextBox) sender, (value) => _selectedDirectory.ReservedDiskSpaceInMB = value);
		}

		private void SaveButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// A folder chosen in the browser goes through updatePath just like typed input.
		/// </summary>
		private void SetPathButton_Click(object sender, RoutedEventArgs e)
		{
			var folderDialog = new SysService.FolderBrowserDialog() { SelectedPath = PathText.Text };
			if (folderDialog.ShowDialog() != SysService.DialogResult.OK)
				return;

			PathText.Text = folderDialog.SelectedPath;

			updatePath();
		}

		/// <summary>
		/// _selectedDirectory is the entry the fields edit; it is null when nothing is selected.
		/// </summary>
		private RdiStorageSettings   _storageSettings;
		private RdiStorageDirectory  _selectedDirectory;
	}
}
