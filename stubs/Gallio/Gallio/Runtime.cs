// Stand-in for Gallio, the test automation platform, which no registry serves. Written from the calls of the Gallio
// module (nCrunch.Module.Gallio.Integration) and its isolation plug-in (nCrunch.GallioIntegration): the runtime, which
// loads plug-ins from the directories it is given; test exploration through a reflection policy; the model of tests,
// steps, results and messages; and a test runner that runs the tests of a package inside the context of a named
// isolation provider, raising the events the module listens to. Tests are recognised by MbUnit's attributes
// (stubs/Gallio/MbUnit), read by their full names (see TestDriver.cs).
//
// This file: the runtime and its plug-ins, logging and hosting. A plug-in is an assembly beside a *.plugin file of
// this form (all elements but Assembly optional, Component repeatable):
//   <Plugin><Assembly>X.dll</Assembly><Component Service="Full.Interface.Name" Type="Full.Type.Name" Name="..." /></Plugin>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Gallio.Common.Diagnostics;
using Gallio.Model;
using Gallio.Runtime.Hosting;
using Gallio.Runtime.Logging;

namespace Gallio.Runtime
{
	public class RuntimeSetup
	{
		private readonly List<string> _pluginDirectories = new List<string>();

		public IList<string> PluginDirectories { get { return _pluginDirectories; } }

		public void AddPluginDirectory(string pluginDirectory)
		{
			_pluginDirectories.Add(pluginDirectory);
		}
	}

	public static class RuntimeBootstrap
	{
		public static void Initialize(RuntimeSetup setup, ILogger logger)
		{
			if (RuntimeAccessor.IsInitialized)
				throw new InvalidOperationException("The Gallio runtime is already initialised");

			RuntimeAccessor.Instance = new DefaultRuntime(setup, logger);
		}
	}

	public static class RuntimeAccessor
	{
		public static IRuntime Instance { get; internal set; }

		public static bool IsInitialized { get { return Instance != null; } }
	}

	/// <summary>
	/// A plug-in assembly: its identity and where it lies.
	/// </summary>
	public class AssemblyBinding
	{
		public AssemblyBinding(AssemblyName assemblyName, Uri codeBase)
		{
			AssemblyName = assemblyName;
			CodeBase = codeBase;
		}

		public AssemblyName AssemblyName { get; private set; }
		public Uri CodeBase { get; private set; }
	}

	public interface IRuntime
	{
		IList<AssemblyBinding> GetAllPluginAssemblyBindings();

		/// <summary>
		/// The one component offering the service (the first when there are several).
		/// </summary>
		T Resolve<T>();

		T ResolveByName<T>(string name);
	}

	internal class DefaultRuntime : IRuntime
	{
		private readonly List<AssemblyBinding> _bindings = new List<AssemblyBinding>();
		private readonly List<Component> _components = new List<Component>();
		private readonly ILogger _logger;

		public DefaultRuntime(RuntimeSetup setup, ILogger logger)
		{
			_logger = logger;
			_components.Add(new Component(typeof(ITestFrameworkManager).FullName, null, () => new TestFrameworkManager()));
			_components.Add(new Component(typeof(IHostFactory).FullName, null, () => new LocalHostFactory()));

			foreach (var pluginFile in setup.PluginDirectories.Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.plugin")).Distinct())
			{
				try
				{
					loadPlugin(pluginFile);
				}
				catch (Exception e)
				{
					logger.Log(LogSeverity.Warning, "Could not load the plug-in " + pluginFile, e);
				}
			}
		}

		private void loadPlugin(string pluginFile)
		{
			var plugin = XDocument.Load(pluginFile).Root;
			var assemblyFile = Path.Combine(Path.GetDirectoryName(pluginFile), plugin.Element("Assembly").Value);
			_bindings.Add(new AssemblyBinding(AssemblyName.GetAssemblyName(assemblyFile), new Uri(assemblyFile)));

			foreach (var component in plugin.Elements("Component"))
			{
				var typeName = (string)component.Attribute("Type");
				_components.Add(new Component((string)component.Attribute("Service"), (string)component.Attribute("Name"),
					() => create(Assembly.LoadFrom(assemblyFile).GetType(typeName, true))));
			}
			_logger.Log(LogSeverity.Debug, "Loaded the plug-in " + pluginFile);
		}

		/// <summary>
		/// Constructor parameters are filled with the services of their types.
		/// </summary>
		private object create(Type type)
		{
			var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
			return constructor.Invoke(constructor.GetParameters().Select(p => resolve(p.ParameterType.FullName, null)).ToArray());
		}

		private object resolve(string service, string name)
		{
			var component = _components.FirstOrDefault(c => c.Service == service && (name == null || string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)));
			if (component == null)
				throw new InvalidOperationException("No component offers the service " + service + (name == null ? "" : " under the name " + name));
			return component.Instance;
		}

		public IList<AssemblyBinding> GetAllPluginAssemblyBindings()
		{
			return _bindings;
		}

		public T Resolve<T>()
		{
			return (T)resolve(typeof(T).FullName, null);
		}

		public T ResolveByName<T>(string name)
		{
			return (T)resolve(typeof(T).FullName, name);
		}

		private class Component
		{
			private readonly Func<object> _factory;
			private object _instance;

			public Component(string service, string name, Func<object> factory)
			{
				Service = service;
				Name = name;
				_factory = factory;
			}

			public string Service { get; private set; }
			public string Name { get; private set; }
			public object Instance { get { return _instance ?? (_instance = _factory()); } }
		}
	}
}

namespace Gallio.Runtime.Logging
{
	public enum LogSeverity
	{
		Debug,
		Info,
		Important,
		Warning,
		Error
	}

	public interface ILogger
	{
		void Log(LogSeverity severity, string message);
		void Log(LogSeverity severity, string message, Exception exception);
		void Log(LogSeverity severity, string message, ExceptionData exceptionData);
	}
}

namespace Gallio.Common.Diagnostics
{
	/// <summary>
	/// An exception's text, kept apart from the exception itself.
	/// </summary>
	[Serializable]
	public class ExceptionData
	{
		public ExceptionData(Exception exception)
		{
			Type = exception.GetType().FullName;
			Message = exception.Message;
			StackTrace = exception.StackTrace;
		}

		public string Type { get; private set; }
		public string Message { get; private set; }
		public string StackTrace { get; private set; }

		public override string ToString()
		{
			return Type + ": " + Message + Environment.NewLine + StackTrace;
		}
	}
}

namespace Gallio.Runtime.Hosting
{
	/// <summary>
	/// Where tests run; a host from the local factory is the current process.
	/// </summary>
	public interface IHost : IDisposable
	{
		HostSetup HostSetup { get; }
	}

	public interface IHostFactory
	{
		IHost CreateHost(HostSetup hostSetup, ILogger logger);
	}

	public class HostSetup
	{
		public HostSetup()
		{
			Configuration = new HostConfiguration();
		}

		public HostConfiguration Configuration { get; private set; }
	}

	/// <summary>
	/// The application configuration a host runs with: where the plug-in assemblies it binds to lie.
	/// </summary>
	public class HostConfiguration
	{
		private readonly List<AssemblyBinding> _assemblyBindings = new List<AssemblyBinding>();

		public void AddAssemblyBinding(AssemblyBinding binding)
		{
			_assemblyBindings.Add(binding);
		}

		public override string ToString()
		{
			XNamespace asm = "urn:schemas-microsoft-com:asm.v1";
			var bindings = new XElement(asm + "assemblyBinding",
				_assemblyBindings.Select(b => new XElement(asm + "dependentAssembly",
					new XElement(asm + "assemblyIdentity", new XAttribute("name", b.AssemblyName.Name), new XAttribute("culture", "neutral")),
					new XElement(asm + "codeBase", new XAttribute("version", b.AssemblyName.Version), new XAttribute("href", b.CodeBase.AbsoluteUri)))));

			return new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("configuration", new XElement("runtime", bindings))).ToString();
		}
	}

	internal class LocalHostFactory : IHostFactory
	{
		public IHost CreateHost(HostSetup hostSetup, ILogger logger)
		{
			return new LocalHost(hostSetup);
		}

		private class LocalHost : IHost
		{
			public LocalHost(HostSetup hostSetup)
			{
				HostSetup = hostSetup;
			}

			public HostSetup HostSetup { get; private set; }

			public void Dispose()
			{
			}
		}
	}
}
