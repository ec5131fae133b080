/*
 * Identifies a project by its path relative to the solution directory, or by its absolute path
 * when the two lie on different roots. Names are compared, hashed and ordered case-insensitively
 * under the current culture. Write and Read carry a name through a binary stream as a single
 * string.
 */
namespace nCrunch.Compiler
{
	using System;
	using System.IO;
	using nCrunch.Common.IO;

	[Serializable]
	public struct ComponentUniqueName : IComparable<ComponentUniqueName>
	{
		public ComponentUniqueName(FilePath projectFilePath, DirectoryPath solutionDirectory)
		{
			// A relative path cannot cross roots, such as two different drives, so the absolute
			// path is kept instead.
			if (projectFilePath.Root != solutionDirectory.Root)
			{
				_uniqueName = projectFilePath.AbsolutePath;
				return;
			}

			_uniqueName = projectFilePath.MakeRelativeTo(solutionDirectory);
		}

		public ComponentUniqueName(string uniqueName)
		{
			_uniqueName = uniqueName;
		}

		public static ComponentUniqueName Read(BinaryReader reader)
		{
			return new ComponentUniqueName(reader.ReadString());
		}
		public override int GetHashCode()
		{
			// This uses the same culture and case rules as Equals, so names that compare equal
			// also hash alike.
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(_uniqueName);
		}
		public int CompareTo(ComponentUniqueName other)
		{
			return String.Compare(_uniqueName, other._uniqueName, StringComparison.CurrentCultureIgnoreCase);
		}
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is ComponentUniqueName))
				return false;

			return _uniqueName.Equals(((ComponentUniqueName)obj)._uniqueName, StringComparison.CurrentCultureIgnoreCase);
		}
		public static bool operator == (ComponentUniqueName objectA, ComponentUniqueName objectB)
		{
			return objectA.Equals(objectB);
		}
		public static bool operator != (ComponentUniqueName objectA, ComponentUniqueName objectB)
		{
			return !(objectA == objectB);
		}
		public override string ToString()
		{
			return _uniqueName;
		}
		/// <summary>
		/// Read rebuilds the name from the one string written here, so the two methods must stay in
		/// step.
		/// </summary>
		public void Write(BinaryWriter writer)
		{
			writer.Write(_uniqueName);
		}

		private readonly string _uniqueName;
	}
}
