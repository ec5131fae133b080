/*
 * Identifies a build engine either by a Visual Studio IDE version or by the MSBuild.dll path of a
 * .NET SDK; each constructor sets only one of the two. ToString gives the enum name or the SDK
 * directory name, and FromString turns either form back into an id. Equality, hashing and ordering
 * use the IDE version when present, and otherwise only the name of the directory holding
 * MSBuild.dll.
 */
using System;

namespace nCrunch.Compiler
{
    [Serializable]
	public class BuildEngineId : IComparable {
		public BuildEngineId(nCrunch.Common.IDEVersion ideVersion) {
			// Versions older than VS2010 collapse to VS2010, while VSLatest and Default are
			// refused with NotSupportedException.
			if (ideVersion < nCrunch.Common.IDEVersion.VS2010)
				IdeVersion = nCrunch.Common.IDEVersion.VS2010;
			else {
				if (ideVersion == nCrunch.Common.IDEVersion.VSLatest || ideVersion == nCrunch.Common.IDEVersion.Default)
					throw new System.NotSupportedException (ideVersion.ToString ());
				IdeVersion = ideVersion;
			}
		}

		public BuildEngineId(nCrunch.Common.IO.FilePath dotNetMSBuildDllPath) {
			DotNetMSBuildDllPath = dotNetMSBuildDllPath;
		}

		public BuildEngineId(string dotnetBuildSdkVersion) {
			// The version names a folder under the SDKs directory, so "5.0.100" yields the
			// MSBuild.dll inside that folder.
			DotNetMSBuildDllPath = nCrunch.Compiler.DotNetCoreSdkDirectory.GetDotNetSdksDirectory ().GetDirectory (dotnetBuildSdkVersion).GetFile("MSBuild.dll", false);
		}

		public static BuildEngineId FromString(string str) {
			// A "VS" prefix is tested first and parsed as an enum name, which throws for unknown
			// names; a ".dll" suffix means an absolute path; anything else is taken as an SDK
			// version, the form ToString writes for SDK engines.
			if (str.StartsWith ("VS"))
				return new BuildEngineId ((nCrunch.Common.IDEVersion)System.Enum.Parse (typeof(nCrunch.Common.IDEVersion), str));
			if (str.EndsWith (".dll", StringComparison.OrdinalIgnoreCase))
				return new BuildEngineId (nCrunch.Common.IO.FilePath.FromAbsolutePath (str));
			return new BuildEngineId (str);
		}

		public bool IsVsBuildSystem { 
			get {
				return this.IdeVersion.HasValue;
			}
		}

		public nCrunch.Common.IDEVersion? IdeVersion { get; }

		public nCrunch.Common.IO.FilePath DotNetMSBuildDllPath { get; }

		public override bool Equals (object obj) {
			BuildEngineId id = (BuildEngineId)obj;
			if (this.IsVsBuildSystem) {
				nCrunch.Common.IDEVersion? ideVersion = this.IdeVersion;
				nCrunch.Common.IDEVersion? nullable = id.IdeVersion;
				if (ideVersion.GetValueOrDefault() == nullable.GetValueOrDefault() && ideVersion.HasValue == nullable.HasValue)
					return true;
				return false;
			}
			if (this.DotNetMSBuildDllPath == null) {
				return id.DotNetMSBuildDllPath == null;
			}
			if (id.DotNetMSBuildDllPath == null)
				return false;
			// SDK ids match by folder name alone, so two MSBuild.dll paths under different parents
			// but in same-named folders are equal, and GetHashCode hashes that same name.
			return this.DotNetMSBuildDllPath.Directory.GetName() == id.DotNetMSBuildDllPath.Directory.GetName();
		}

		public override int GetHashCode () {
			if (this.IdeVersion.HasValue)
				return this.IdeVersion.Value.GetHashCode ();
			return this.DotNetMSBuildDllPath.Directory.GetName().GetHashCode();
		}

		public string GetDotNetBuildVersion() {
			return this.DotNetMSBuildDllPath.Directory.GetName ();
		}

		public string GetName() {
			if (this.IsVsBuildSystem)
				return "MSBuild for " + this.IdeVersion.Value.ToString();
			return "dotnet build v" + GetDotNetBuildVersion ();
		}

		public override string ToString () {
			if (this.IsVsBuildSystem)
				return this.IdeVersion.Value.ToString ();
			return this.DotNetMSBuildDllPath.Directory.GetName ();
		}

		/// <summary>
		/// Visual Studio engines sort before every .NET SDK engine; among themselves they sort by
		/// enum value, and SDK engines by parsed SDK version.
		/// </summary>
		public int CompareTo (object obj) {
			BuildEngineId id = obj as BuildEngineId;
			if (id == null)
				return 1;
			if (id.IsVsBuildSystem && this.IsVsBuildSystem)
				return (int)this.IdeVersion.Value - (int)id.IdeVersion.Value;
			if (id.IsVsBuildSystem)
				return 1;
			if (this.IsVsBuildSystem)
				return -1;
			return new nCrunch.Compiler.DotNetCoreSdkVersion(GetDotNetBuildVersion()).CompareTo (new nCrunch.Compiler.DotNetCoreSdkVersion(id.GetDotNetBuildVersion()));
		}
	}
}
