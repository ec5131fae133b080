/*
 * Holds one source-file entry of a symbol file: the key and index passed to the constructor, a
 * Name derived from the key, and three Guid fields that callers may set later.
 */
using System;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class PdbSourceFile
	{
		private string nameIndexKey;
		private string name;
		private Int32 nameIndex;
		private Guid docType;
		private Guid language;
		private Guid vendor;
		public PdbSourceFile(string nameIndexKey, Int32 nameIndex)
		{
			setNameIndexKey(nameIndexKey);
			setNameIndex(nameIndex);
			setNameFromFilenameIndex(NameIndexKey);
		}
		
		/// <summary>
		/// Name is set only when the key starts with the three characters C:\, with that prefix
		/// removed, so "C:\src\a.cs" gives "src\a.cs"; any other key leaves Name null, and a null
		/// key throws at StartsWith.
		/// </summary>
		private void setNameFromFilenameIndex(string b)
		{
			string @as = "C:\\".Substring(0, 3);
			if (b.StartsWith(@as))
			{
				setName(b.Substring(@as.Length, b.Length - @as.Length));
			}
		}
		
		public string NameIndexKey
		{
			get
			{
				return nameIndexKey;
			}
		}
		private void setNameIndexKey(string b)
		{
			nameIndexKey = b;
		}
		public string Name
		{
			get
			{
				return name;
			}
		}
		
		private void setName(string b)
		{
			name = b;
		}
		
		public Int32 NameIndex
		{
			get
			{
				return nameIndex;
			}
		}
		private void setNameIndex(Int32 b)
		{
			nameIndex = b;
		}
		/// <summary>
		/// DocType, Language and Vendor are the only settable members and stay Guid.Empty until
		/// assigned.
		/// </summary>
		public Guid DocType
		{
			get
			{
				return docType;
			}
			set
			{
				docType = value;
			}
		}
		public Guid Language
		{
			get
			{
				return language;
			}
			set
			{
				language = value;
			}
		}
		public Guid Vendor
		{
			get
			{
				return vendor;
			}
			set
			{
				vendor = value;
			}
		}
	}
}
