// Stand-in for Machine.Specifications (MSpec), which no registry serves. Written from what the MSpec module
// (nCrunch.Module.MSpec.Integration, which drives it by reflection and through a proxy of ISpecificationRunListener)
// and the sample specifications use: the context delegates (Establish, Because, It, Cleanup), Tags, ShouldEqual, the
// explorer that turns a class into a context, and the runner that runs contexts and reports to the listener.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Machine.Specifications.Model;
using Machine.Specifications.Runner;

namespace Machine.Specifications
{
	public delegate void Establish();

	public delegate void Because();

	public delegate void It();

	public delegate void Cleanup();

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class TagsAttribute : Attribute
	{
		public TagsAttribute(string tag, params string[] additionalTags)
		{
			Tags = new[] { tag }.Concat(additionalTags).ToArray();
		}

		public string[] Tags { get; private set; }
	}

	[Serializable]
	public class SpecificationException : Exception
	{
		public SpecificationException(string message) : base(message)
		{
		}
	}

	public static class ShouldExtensionMethods
	{
		/// <summary>
		/// The default equality comparer compares two collections by reference here, unlike MSpec,
		/// whose ShouldEqual compares sequences element by element.
		/// </summary>
		public static void ShouldEqual<T>(this T actual, T expected)
		{
			if (!EqualityComparer<T>.Default.Equals(actual, expected))
				throw new SpecificationException("Should be [" + expected + "] but is [" + actual + "]");
		}
	}
}

namespace Machine.Specifications.Model
{
	/// <summary>
	/// A class with It fields: set up by its Establish and Because (base classes first), then each It is verified.
	/// </summary>
	public class Context
	{
		internal Context(Type type)
		{
			Type = type;
			Specifications = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
				.Where(f => f.FieldType == typeof(It))
				.Select(f => new Specification(f))
				.ToList();
		}

		public Type Type { get; private set; }
		public string FullName { get { return Type.FullName; } }
		public IEnumerable<Specification> Specifications { get; private set; }

		internal static IEnumerable<FieldInfo> GetDelegateFields<TDelegate>(Type type)
		{
			var hierarchy = new List<Type>();
			for (var current = type; current != null && current != typeof(object); current = current.BaseType)
				hierarchy.Insert(0, current);

			return hierarchy.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
				.Where(f => f.FieldType == typeof(TDelegate));
		}

		internal static void Invoke<TDelegate>(Type type, object instance)
		{
			foreach (var field in GetDelegateFields<TDelegate>(type))
				(field.GetValue(field.IsStatic ? null : instance) as Delegate)?.DynamicInvoke();
		}
	}

	public class Specification
	{
		internal Specification(FieldInfo field)
		{
			Field = field;
		}

		internal FieldInfo Field { get; private set; }

		/// <summary>
		/// The field's name as a sentence: should_add_up becomes "should add up".
		/// </summary>
		public string Name { get { return Field.Name.Replace("_", " "); } }

		internal Result Verify(object instance)
		{
			var it = (It)Field.GetValue(instance);
			if (it == null)
				return new Result(Status.NotImplemented, null);

			try
			{
				it();
				return new Result(Status.Passing, null);
			}
			catch (Exception e)
			{
				return new Result(Status.Failing, new ExceptionResult(e));
			}
		}
	}
}

namespace Machine.Specifications.Explorers
{
	public class AssemblyExplorer
	{
		/// <summary>
		/// The context a class makes, or null when it has no It fields or cannot be created.
		/// </summary>
		public Context FindContexts(Type type)
		{
			if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
				return null;

			var context = new Context(type);
			return context.Specifications.Any() ? context : null;
		}
	}
}

namespace Machine.Specifications.Runner
{
	public enum Status
	{
		Passing,
		Failing,
		Ignored,
		NotImplemented
	}

	public class ContextInfo
	{
		public ContextInfo(Context context)
		{
			Name = context.Type.Name.Replace("_", " ");
			TypeName = context.FullName;
		}

		public string Name { get; private set; }
		public string TypeName { get; private set; }
	}

	public class SpecificationInfo
	{
		public SpecificationInfo(Specification specification)
		{
			Name = specification.Name;
			ContainingType = specification.Field.DeclaringType.FullName;
		}

		public string Name { get; private set; }
		public string ContainingType { get; private set; }
	}

	public class ExceptionResult
	{
		private readonly Exception _exception;

		public ExceptionResult(Exception exception)
		{
			_exception = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
		}

		public string Message { get { return _exception.Message; } }

		public override string ToString()
		{
			return _exception.GetType().FullName + ": " + _exception.Message + Environment.NewLine + _exception.StackTrace;
		}
	}

	public class Result
	{
		public Result(Status status, ExceptionResult exception)
		{
			Status = status;
			Exception = exception;
		}

		public Status Status { get; private set; }
		public bool Passed { get { return Status == Status.Passing; } }
		public ExceptionResult Exception { get; private set; }
	}

	public interface ISpecificationRunListener
	{
		void OnContextStart(ContextInfo context);
		void OnContextEnd(ContextInfo context);
		void OnSpecificationStart(SpecificationInfo specification);
		void OnSpecificationEnd(SpecificationInfo specification, Result result);
		void OnFatalError(ExceptionResult exception);
	}

	public class RunOptions
	{
		public static RunOptions Default { get; } = new RunOptions();
	}
}

namespace Machine.Specifications.Runner.Impl
{
	public class AssemblyRunner
	{
		private readonly ISpecificationRunListener _listener;
		private readonly RunOptions _options;

		public AssemblyRunner(ISpecificationRunListener listener, RunOptions options)
		{
			_listener = listener;
			// The options are stored but never read, so tag filters have no effect here, unlike
			// MSpec, whose runner includes or excludes contexts by their tags.
			_options = options ?? RunOptions.Default;
		}

		/// <summary>
		/// Each context is set up once; a failing set-up fails all its specifications.
		/// </summary>
		public void Run(Assembly assembly, IEnumerable<Context> contexts)
		{
			// Only context and specification events reach the listener, unlike MSpec, whose runner
			// also raises run and assembly start and end events.
			foreach (var context in contexts)
			{
				var contextInfo = new ContextInfo(context);
				_listener.OnContextStart(contextInfo);

				object instance = null;
				Exception setUpFailure = null;
				try
				{
					instance = Activator.CreateInstance(context.Type);
					Context.Invoke<Establish>(context.Type, instance);
					Context.Invoke<Because>(context.Type, instance);
				}
				catch (Exception e)
				{
					setUpFailure = e;
				}

				foreach (var specification in context.Specifications)
				{
					var specificationInfo = new SpecificationInfo(specification);
					_listener.OnSpecificationStart(specificationInfo);
					var result = setUpFailure != null ? new Result(Status.Failing, new ExceptionResult(setUpFailure)) : specification.Verify(instance);
					_listener.OnSpecificationEnd(specificationInfo, result);
				}

				try
				{
					if (instance != null)
						Context.Invoke<Cleanup>(context.Type, instance);
				}
				catch (Exception e)
				{
					_listener.OnFatalError(new ExceptionResult(e));
				}

				_listener.OnContextEnd(contextInfo);
			}
		}
	}
}
