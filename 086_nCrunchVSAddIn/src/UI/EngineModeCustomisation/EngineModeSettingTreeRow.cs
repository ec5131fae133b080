/*
 * Abstract tree-grid row that holds one setting's name, its edited value, the type used to edit
 * that value, and a bold flag that the binder sets on rows showing overridden values.
 */
using System;
using nCrunch.Client.UI.TreeGridControl;

namespace nCrunch.VSAddIn.UI.EngineModeCustomisation
{
	public abstract class EngineModeSettingTreeRow : TreeGridRow
	{
		string name;
		object selectedValue;
		Type valueType;
		bool isBold;

		[Title("Setting Name")]
		[DisplayAsString(200, 1)]
		public string Name
		{
			get { return name; }
			protected set { name = value; }
		}

		/// <summary>
		/// The attribute below names SettingValueType, so a subclass needs to set that property
		/// before the value cell is edited.
		/// </summary>
		[DisplayAsEditable(100, 2)]
		[EditableUsingTypeFrom("SettingValueType")]
		[Title("Selected Value")]
		public object SelectedValue
		{
			get { return selectedValue; }
			set { selectedValue = value; }
		}

		public Type SettingValueType
		{
			get { return valueType; }
			protected set { valueType = value; }
		}

		public bool IsBold
		{
			get { return isBold; }
			set { isBold = value; }
		}
	}
}
