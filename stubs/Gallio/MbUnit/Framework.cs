// Stand-in for MbUnit, the test framework that comes with Gallio, which no registry serves: the attributes that mark
// fixtures, tests and their set-ups, and the assertions. The Gallio stand-in (stubs/Gallio/Gallio) finds and runs the
// tests by these attributes' names. Written from what the sample tests use.
using System;

namespace MbUnit.Framework
{
	[AttributeUsage(AttributeTargets.Class)]
	public class TestFixtureAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TestAttribute : Attribute
	{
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
	public class IgnoreAttribute : Attribute
	{
		public IgnoreAttribute(string reason)
		{
			Reason = reason;
		}

		public string Reason { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class SetUpAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class TearDownAttribute : Attribute
	{
	}

	[Serializable]
	public class AssertionFailureException : Exception
	{
		public AssertionFailureException(string message) : base(message)
		{
		}
	}

	public static class Assert
	{
		public static void AreEqual(object expected, object actual)
		{
			if (!Equals(expected, actual))
				throw new AssertionFailureException("Expected values to be equal." + Environment.NewLine + "Expected Value : " + expected + Environment.NewLine + "Actual Value   : " + actual);
		}
	}
}
