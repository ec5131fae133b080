// Part of the Gallio stand-in (see Runtime.cs): code elements as test exploration sees them, through a reflection
// policy; the native policy reads loaded assemblies with System.Reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Gallio.Common.Reflection
{
	public enum CodeElementKind
	{
		Assembly,
		Namespace,
		Type,
		Method
	}

	/// <summary>
	/// Names a code element by its parts; those below the element's kind are null.
	/// </summary>
	[Serializable]
	public class CodeReference
	{
		public CodeReference(string assemblyName, string namespaceName, string typeName, string memberName, string parameterName)
		{
			AssemblyName = assemblyName;
			NamespaceName = namespaceName;
			TypeName = typeName;
			MemberName = memberName;
			ParameterName = parameterName;
		}

		public string AssemblyName { get; private set; }
		public string NamespaceName { get; private set; }
		public string TypeName { get; private set; }
		public string MemberName { get; private set; }
		public string ParameterName { get; private set; }
	}

	public interface ICodeElementInfo
	{
		string Name { get; }
		CodeElementKind Kind { get; }
		CodeReference CodeReference { get; }

		/// <summary>
		/// The element's attributes, its base types' and overridden members' too.
		/// </summary>
		IEnumerable<object> GetAttributes();
	}

	public interface IAssemblyInfo : ICodeElementInfo
	{
		string Path { get; }
		string FullName { get; }
		IList<ITypeInfo> GetTypes();
	}

	public interface ITypeInfo : ICodeElementInfo
	{
		string FullName { get; }
		string Namespace { get; }
		bool IsAbstract { get; }
		IList<IMethodInfo> GetMethods();
		Type Resolve();
	}

	public interface IMethodInfo : ICodeElementInfo
	{
		ITypeInfo DeclaringType { get; }
		MethodInfo Resolve();
	}

	public interface IReflectionPolicy
	{
		IAssemblyInfo LoadAssembly(AssemblyName assemblyName);
		IAssemblyInfo LoadAssemblyFrom(string assemblyFile);
	}

	public static class Reflector
	{
		public static readonly IReflectionPolicy NativeReflectionPolicy = new NativeReflectionPolicy();
	}

	internal class NativeReflectionPolicy : IReflectionPolicy
	{
		public IAssemblyInfo LoadAssembly(AssemblyName assemblyName)
		{
			return new NativeAssemblyWrapper(Assembly.Load(assemblyName));
		}

		public IAssemblyInfo LoadAssemblyFrom(string assemblyFile)
		{
			return new NativeAssemblyWrapper(Assembly.LoadFrom(assemblyFile));
		}
	}

	internal class NativeAssemblyWrapper : IAssemblyInfo
	{
		private readonly Assembly _assembly;

		public NativeAssemblyWrapper(Assembly assembly)
		{
			_assembly = assembly;
		}

		public string Name { get { return _assembly.GetName().Name; } }
		public string FullName { get { return _assembly.FullName; } }
		public string Path { get { return _assembly.Location; } }
		public CodeElementKind Kind { get { return CodeElementKind.Assembly; } }
		public CodeReference CodeReference { get { return new CodeReference(FullName, null, null, null, null); } }

		public IEnumerable<object> GetAttributes()
		{
			return _assembly.GetCustomAttributes(true);
		}

		public IList<ITypeInfo> GetTypes()
		{
			return _assembly.GetTypes().Select(t => (ITypeInfo)new NativeTypeWrapper(t)).ToList();
		}
	}

	internal class NativeTypeWrapper : ITypeInfo
	{
		private readonly Type _type;

		public NativeTypeWrapper(Type type)
		{
			_type = type;
		}

		public string Name { get { return _type.Name; } }
		public string FullName { get { return _type.FullName; } }
		public string Namespace { get { return _type.Namespace; } }
		public bool IsAbstract { get { return _type.IsAbstract; } }
		public CodeElementKind Kind { get { return CodeElementKind.Type; } }
		public CodeReference CodeReference { get { return new CodeReference(_type.Assembly.FullName, _type.Namespace, _type.FullName, null, null); } }

		public IEnumerable<object> GetAttributes()
		{
			return _type.GetCustomAttributes(true);
		}

		/// <summary>
		/// Public instance methods, inherited ones too; each is reflected through this type.
		/// </summary>
		public IList<IMethodInfo> GetMethods()
		{
			return _type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.DeclaringType != typeof(object))
				.Select(m => (IMethodInfo)new NativeMethodWrapper(m, this)).ToList();
		}

		public Type Resolve()
		{
			return _type;
		}
	}

	internal class NativeMethodWrapper : IMethodInfo
	{
		private readonly MethodInfo _method;
		private readonly NativeTypeWrapper _reflectedType;

		public NativeMethodWrapper(MethodInfo method, NativeTypeWrapper reflectedType)
		{
			_method = method;
			_reflectedType = reflectedType;
		}

		public string Name { get { return _method.Name; } }
		public CodeElementKind Kind { get { return CodeElementKind.Method; } }
		public ITypeInfo DeclaringType { get { return new NativeTypeWrapper(_method.DeclaringType); } }

		/// <summary>
		/// Names the type the method was reflected through, which for an inherited method is not its declaring type.
		/// </summary>
		public CodeReference CodeReference { get { return new CodeReference(_method.Module.Assembly.FullName, _reflectedType.Namespace, _reflectedType.FullName, _method.Name, null); } }

		public IEnumerable<object> GetAttributes()
		{
			return _method.GetCustomAttributes(true);
		}

		public MethodInfo Resolve()
		{
			return _method;
		}
	}
}

namespace Gallio.Common.Reflection.Impl
{
	/// <summary>
	/// Code elements of the static reflection layer, which reads metadata without loading assemblies: each holds the
	/// metadata object it stands for (Handle). This stand-in does not provide that layer; these wrappers carry only
	/// what the module reads from a statically explored test.
	/// </summary>
	public abstract class StaticWrapper
	{
		protected StaticWrapper(object handle)
		{
			Handle = handle;
		}

		public object Handle { get; private set; }
	}

	public class StaticDeclaredTypeWrapper : StaticWrapper
	{
		public StaticDeclaredTypeWrapper(object handle) : base(handle)
		{
		}
	}

	public class StaticMethodWrapper : StaticWrapper
	{
		public StaticMethodWrapper(object handle, StaticDeclaredTypeWrapper reflectedType) : base(handle)
		{
			ReflectedType = reflectedType;
		}

		public StaticDeclaredTypeWrapper ReflectedType { get; private set; }
	}
}
