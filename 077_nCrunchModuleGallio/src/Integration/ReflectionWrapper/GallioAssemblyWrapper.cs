/*
 * Exposes a CIL-level assembly through Gallio's IAssemblyInfo interface. The path, names, kind,
 * code reference and referenced assemblies are all read from the wrapped CilAssembly. Names are
 * converted by parsing their string form into System.Reflection.AssemblyName objects, and the list
 * of referenced assemblies is built once and then cached.
 */
using System.Collections.Generic;
using System.Reflection;
using Gallio.Common.Reflection;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.AssemblyIdentity;

namespace nCrunch.Module.Gallio.Integration.ReflectionWrapper
{
	public class GallioAssemblyWrapper : IAssemblyInfo
	{
		#region Constructors
		public GallioAssemblyWrapper(CilAssembly assembly)
		{
			_assembly = assembly;
		}
		#endregion

		#region Properties implementation
		public string Path
		{
			get { return _assembly.FilePath.ToString(); }
		}

		public string FullName
		{
			// A new AssemblyName is parsed through GetName on every read, so the result is never
			// cached.
			get { return GetName().FullName; }
		}

		public string Name
		{
			// AssemblyName.ToString yields the display name, so this normally matches FullName.
			get { return GetName().ToString(); }
		}

		public CodeElementKind Kind
		{
			get { return CodeElementKind.Assembly; }
		}

		public CodeReference CodeReference
		{
			// Only the assembly part of the reference is filled; the other four components are
			// null because the element is an assembly.
			get { return new CodeReference(FullName, null, null, null, null); }
		}

		public IReflectionPolicy ReflectionPolicy
		{
			get { throw new System.NotImplementedException(); }
		}
		#endregion

		#region Methods implementation
		public bool Equals(ICodeElementInfo other)
		{
			throw new System.NotImplementedException();
		}

		public bool Equals(IAssemblyInfo other)
		{
			throw new System.NotImplementedException();
		}

		public IEnumerable<IAttributeInfo> GetAttributeInfos(ITypeInfo attributeType, bool inherit)
		{
			throw new System.NotImplementedException();
		}

		public IEnumerable<object> GetAttributes(ITypeInfo attributeType, bool inherit)
		{
			throw new System.NotImplementedException();
		}

		public CodeLocation GetCodeLocation()
		{
			throw new System.NotImplementedException();
		}

		public IList<ITypeInfo> GetExportedTypes()
		{
			throw new System.NotImplementedException();
		}

		public AssemblyName GetName()
		{
			// The AssemblyName constructor parses display-name syntax and throws if the CIL name's
			// string form is malformed.
			return new AssemblyName(_assembly.Name.ToString());
		}


		public IList<AssemblyName> GetReferencedAssemblies()
		{
			// The list is built on the first call, and later calls return that same instance, so
			// changes a caller makes to it persist in the cache.
			if (_referencedAssemblies == null)
			{
				_referencedAssemblies = new List<AssemblyName>();
				foreach(CilAssemblyReference reference in _assembly.AssemblyReferences)
				{
					_referencedAssemblies.Add(new AssemblyName(reference.ToString()));
				}
			}
			return _referencedAssemblies;
		}

		public ITypeInfo GetType(string typeName)
		{
			throw new System.NotImplementedException();
		}

		public IList<ITypeInfo> GetTypes()
		{
			throw new System.NotImplementedException();
		}

		public string GetXmlDocumentation()
		{
			throw new System.NotImplementedException();
		}

		public bool HasAttribute(ITypeInfo attributeType, bool inherit)
		{
			throw new System.NotImplementedException();
		}

		public Assembly Resolve(bool throwOnError)
		{
			throw new System.NotImplementedException();
		}
		#endregion

		#region Fields
		/// <summary>
		/// Stays null until GetReferencedAssemblies first runs.
		/// </summary>
		private IList<AssemblyName> _referencedAssemblies;
		private CilAssembly _assembly;
		#endregion
	}
}
