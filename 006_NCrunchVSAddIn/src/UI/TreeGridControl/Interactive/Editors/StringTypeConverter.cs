/*
 * Defines the validate-then-convert pair that the inline string editor uses to turn typed text
 * into a typed setting value. Each numeric converter validates with TryParse and converts with
 * Parse. Convert should therefore follow a successful IsValid, because Parse throws on text that
 * TryParse rejects.
 */
using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl.Interactive.Editors
{
	public interface IStringTypeConverter
	{
		bool IsValid(string str);
		object Convert(string str);
	}

    public class CPUCoreAssignmentTypeConverter : IStringTypeConverter
    {
        /// <summary>
        /// Both validation and construction are delegated to CPUCoreAssignment.
        /// </summary>
        public bool IsValid(string str) => Core.Settings.CPUCoreAssignment.IsValid(str);
        public object Convert(string str) => new Core.Settings.CPUCoreAssignment(str);
    }

	public class StringTypeConverter : IStringTypeConverter
	{
		/// <summary>
		/// Any text, including an empty string, is accepted and then returned unchanged.
		/// </summary>
		public bool IsValid(string str)
		{
			return true;
		}

		public object Convert(string str)
		{
			return str;
		}
	}

	public class IntStringTypeConverter : IStringTypeConverter
	{
		public bool IsValid(string str)
		{
			int candidateValue;
			return int.TryParse(str, out candidateValue);
		}

		public object Convert(string str)
		{
			return int.Parse(str);
		}
	}

	public class UIntStringTypeConverter : IStringTypeConverter
	{
		/// <summary>
		/// Negative text fails this check: "-1" is rejected, while "4294967295" is accepted.
		/// </summary>
		public bool IsValid(string str)
		{
			UInt32 candidateValue;
			return UInt32.TryParse(str, out candidateValue);
		}

		public object Convert(string str)
		{
			return UInt32.Parse(str);
		}
	}

	public class LongStringTypeConverter : IStringTypeConverter
	{
		public bool IsValid(string str)
		{
			Int64 candidateValue;
			return Int64.TryParse(str, out candidateValue);
		}

		public object Convert(string str)
		{
			return Int64.Parse(str);
		}
	}

	public class ULongStringTypeConverter : IStringTypeConverter
	{
		public bool IsValid(string str)
		{
			UInt64 candidateValue;
			return UInt64.TryParse(str, out candidateValue);
		}

		public object Convert(string str)
		{
			return UInt64.Parse(str);
		}
	}


}
