using System.Linq;
using nCrunch.Common.IO;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
	/// <summary>
	/// Dialog editing a list of file specs (wildcard patterns) as one pattern per line.
	/// </summary>
	public class FileSpecControl : StringArrayControl
	{
		public FileSpecControl()
		{
			Text = "File Specifications";
		}

		/// <summary>
		/// Blank lines are dropped. A null value shows as an empty box and reads back as an empty
		/// array.
		/// </summary>
		public FileSpec[] FileSpecs
		{
			get => Values.Select(FileSpec.FromString).ToArray();
			set => Values = value?.Select(s => s.ToString()).ToArray();
		}
	}
}
