/*
 * Builds the row tree for editing one engine mode. Only engine-kind settings that are editable
 * while the engine is not running are included. Each category gets a category row, and each
 * setting becomes a child row under it. Values that the mode overrides are copied in and marked
 * with image 0, a tooltip and bold text, and the bold also goes on the category. Each bind
 * replaces Rows with a new collection.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.EngineModes;
using nCrunch.Client.UI.TreeGridControl;
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
	public class EngineModeSettingsTreeBinder
	{
		TreeGridRowCollection rows;

		public void BindToEngineMode(EngineMode engineMode)
		{
			var settings = ServiceLocator.Get<Core.Settings.SettingsEngine>();
			var rows = new List<TreeGridRow>();

			// Sorting before GroupBy makes the groups come out in category order, because GroupBy
			// yields groups in the order their keys first appear.
			foreach (var settingGroup in settings.GetSettingsOfKind(Common.Settings.SettingKind.Engine).Where(x => x.EditableWhenEngineNotRunning).OrderBy(x => x.DisplayCategory).GroupBy(x => x.DisplayCategory))
			{
				var categoryRow = new EngineModeSettingCategoryRow(settingGroup.Key);
				categoryRow.PrimaryImageIndex = -1;
				categoryRow.ReserveImageSpaces = false;
				rows.Add(categoryRow);

				foreach (var setting in settingGroup)
				{
					var settingRow = new EngineModeSettingRow(setting);
					settingRow.PrimaryImageIndex = -1;

					// If the mode has no override, SelectedValue stays null and the row shows no
					// image.
					if (engineMode.OverriddenSettingValuesBySettingId.ContainsKey(setting.Id))
					{
						settingRow.SelectedValue = engineMode.OverriddenSettingValuesBySettingId[setting.Id];
						settingRow.PrimaryImageToolTip = "Overridden value";
						settingRow.PrimaryImageIndex = 0;
						settingRow.IsBold = true;
						// Any single overridden setting is enough to make its whole category bold.
						categoryRow.IsBold = true;
					}
					else
					{
						settingRow.PrimaryImageIndex = -1;
					}

					categoryRow.AddChild(settingRow);
				}
			}

			Rows = new TreeGridRowCollection(rows);
		}

		public TreeGridRowCollection Rows
		{
			get { return rows; }
			private set { rows = value; }
		}
	}
}
