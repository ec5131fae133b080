using System;
using System.Linq;

namespace nCrunch.Common
{
	[Serializable]
	public readonly struct IDEDescriptor : IEquatable<IDEDescriptor>, IComparable<IDEDescriptor>
	{
		/// <summary>
		/// Leading space is part of the suffix, so "X (Preview)" parses back to X.
		/// </summary>
		private const string _previewSuffix = " (Preview)";

		public IDEDescriptor(IDEVersion ideVersion, bool isPreview = false)
		{
			IdeVersion = ideVersion;
			IsPreview = isPreview;
		}

		public IDEVersion IdeVersion { get; }
		public bool IsPreview { get; }

		public static IDEDescriptor FromString(string value)
		{
			var isPreview = value.EndsWith(_previewSuffix, StringComparison.Ordinal);
			var baseValue = isPreview ? value.Substring(0, value.Length - _previewSuffix.Length) : value;
			// Enum.Parse throws on names not in IDEVersion and accepts numeric strings too.
			return new IDEDescriptor((IDEVersion)Enum.Parse(typeof(IDEVersion), baseValue), isPreview);
		}

		public bool Equals(IDEDescriptor other)
			=> IdeVersion == other.IdeVersion && IsPreview == other.IsPreview;

		public override bool Equals(object other)
		{
			if (other is IDEDescriptor descriptor)
			{
				return Equals(descriptor);
			}

			return false;
		}

		/// <summary>
		/// Consistent with Equals: both fields feed the hash.
		/// </summary>
		public override int GetHashCode()
			=> ((int)IdeVersion * 397) ^ IsPreview.GetHashCode();

		public static bool operator ==(IDEDescriptor first, IDEDescriptor second)
			=> first.Equals(second);

		public static bool operator !=(IDEDescriptor first, IDEDescriptor second)
			=> !first.Equals(second);


		public int CompareTo(IDEDescriptor other)
		{
			// Subtraction cannot overflow for small enum values; preview sorts after non-preview
			// of the same version since false precedes true.
			var diff = ((int) this.IdeVersion) - ((int) other.IdeVersion);
			if (diff == 0)
				return this.IsPreview.CompareTo(other.IsPreview);

			return diff;
		}

		public override string ToString()
			=> this.IdeVersion.ToString() + (this.IsPreview ? _previewSuffix : "");

		/// <summary>
		/// This method infers what vstoolset is going to be used for a project,
		/// based on the vsversion provided by this build environment.
		/// Given an enum defined as [ x = 15, y = 16, z = 17 ],
		/// then here's the table of possible values.
		/// if provided vsversion=x => Answer is expected setting (x)
		/// if provided vsversion=y => Answer is expected setting (y)
		/// if provided vsversion=z => Answer is expected setting (z)
		/// if provided vsversion=w => Answer is  expected setting (z), because >= w then answer is highest supported so z
		/// </summary>
		/// <returns>Denotes the best compatible version for the environment's VS version.</returns>
		public IDEVersion InferVsToolsetInEnvironment()
		{
			// Values of 100 and above are excluded from the toolset ceiling; e.g. values 15, 16,
			// 17 and 100 give a maximum of 17.
			var maxToolset = (IDEVersion) Enum
				.GetValues(typeof(IDEVersion)).Cast<int>()
				.Where(v => v < 100)
				.Max();
			// Versions above the maximum clamp down to it; lower ones pass through unchanged.
			return IdeVersion < maxToolset ? IdeVersion : maxToolset;
		}
	}
}
