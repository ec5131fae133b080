// Stand-in for NUnit 2's nunit.framework, which no registry serves: the attributes that mark fixtures, tests, test
// cases and their set-ups, and the assertions, which report through the exceptions the nunit.core stand-in
// (stubs/NUnit/nunit.core) recognises by name. Written from what the NUnit v2 module and the sample tests use.
using System;

namespace NUnit.Framework
{
	/// <summary>
	/// Unlike NUnit 2.5 and later, this attribute takes no constructor arguments for the fixture.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class TestFixtureAttribute : Attribute
	{
		public string Category { get; set; }
		public string Description { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TestAttribute : Attribute
	{
		public string Description { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class TestCaseAttribute : Attribute
	{
		public TestCaseAttribute(params object[] arguments)
		{
			Arguments = arguments;
		}

		public object[] Arguments { get; private set; }
		public string Category { get; set; }
		public string Description { get; set; }
		public bool Explicit { get; set; }
		public string Ignore { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
	public class CategoryAttribute : Attribute
	{
		public CategoryAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public class ExplicitAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public class IgnoreAttribute : Attribute
	{
		public IgnoreAttribute(string reason)
		{
			Reason = reason;
		}

		public string Reason { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public class DescriptionAttribute : Attribute
	{
		public DescriptionAttribute(string description)
		{
			Description = description;
		}

		public string Description { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class SetUpAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TearDownAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TestFixtureSetUpAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TestFixtureTearDownAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class SetUpFixtureAttribute : Attribute
	{
	}

	[Serializable]
	public class AssertionException : Exception
	{
		public AssertionException(string message) : base(message)
		{
		}
	}

	[Serializable]
	public class IgnoreException : Exception
	{
		public IgnoreException(string message) : base(message)
		{
		}
	}

	public static class Assert
	{
		public static void AreEqual(object expected, object actual)
		{
			// Plain object.Equals decides here, so 1 and 1L, or two arrays holding the same
			// elements, count as unequal, while NUnit compares numbers of different types by value
			// and collections element by element.
			if (!Equals(expected, actual))
				throw new AssertionException("  Expected: " + (expected ?? "null") + Environment.NewLine + "  But was:  " + (actual ?? "null"));
		}

		public static void IsTrue(bool condition, string message = null)
		{
			if (!condition)
				throw new AssertionException(message ?? "  Expected: True" + Environment.NewLine + "  But was:  False");
		}

		public static void Fail(string message)
		{
			throw new AssertionException(message);
		}

		public static void Ignore(string message)
		{
			throw new IgnoreException(message);
		}
	}
}
