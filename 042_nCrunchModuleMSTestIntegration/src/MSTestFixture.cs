/*
 * Runs one test class. The constructor builds an MSTestTest for each pending test. TryInitialize
 * first runs the ClassInitialize methods marked BeforeEachDerivedClass that it finds across the
 * class's inheritance chain, then the first valid ClassInitialize declared on the class itself.
 * TryCleanup runs the first public static ClassCleanup. A thrown exception is passed to the
 * exception reporter, sets Passed to false and makes the method return false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using nCrunch.Common;
using nCrunch.Module.MSTest.Shared.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSTest.Integration
{
	internal class MSTestFixture : MSTestReportingTest
	{
		private readonly IList<MSTestTest> _tests;
		private MSTestNames _names;
		private IMSTestExceptionReporter _exceptionReporter;

		public MSTestFixture(MSTestNames names, ReflectedAssembly assembly, TestName fixtureTest, ReflectedType fixtureType, IList<PendingTest> tests, MSTestInterceptingContext testContext, bool considerInconclusiveTestsAsPassing, IMSTestExceptionReporter exceptionReporter) : base(names, fixtureTest, fixtureType, testContext)
		{
			_names = names;
			_tests = new List<MSTestTest>(tests.Select(t => new MSTestTest(names, assembly, FixtureType, t, testContext, considerInconclusiveTestsAsPassing, exceptionReporter)));
			_exceptionReporter = exceptionReporter;
		}

		private bool checkClassInitializeMethodIsValid(ReflectedMethod reflectedMethod)
		{
			// A method that fails this check prints a message and sets Passed to false, but the
			// caller only skips it and carries on.
			if (reflectedMethod.IsStatic && HasTestContextParameter(reflectedMethod) && reflectedMethod.IsPublic)
				return true;

			Console.WriteLine("ClassInitialize method must be public, static and have a TestContext parameter");
			Passed = false;
			return false;
		}

		[DebuggerStepThrough]
		public bool TryInitialize()
		{
			// The class name is set on the context before any initializer runs, so initializers
			// can read it.
			TestContext.CurrentContext.FullyQualifiedTestClassName = FixtureType.FullName;
			TestContext.CurrentContext.Properties["FullyQualifiedTestClassName"] = FixtureType.FullName;

			foreach (var type in FixtureType.GetInheritance())
			{
				foreach (var method in type.Methods.Where(m => m.ImplementsAttributeWithoutInheritance(_names.ClassInitialize)))
				{
					foreach (var attribute in method.AttributesWithoutInheritance)
					{
						// A method can carry several attributes; only those whose type is exactly
						// the ClassInitialize name are considered.
						if (attribute.AttributeType.FullName != _names.ClassInitialize)
							continue;

						var inheritanceBehavior = attribute.GetPropertyValue("InheritanceBehavior");

						// A missing InheritanceBehavior value, or any value other than
						// BeforeEachDerivedClass, is skipped. The enum is compared by its string
						// form.
						if (inheritanceBehavior == null || inheritanceBehavior.ToString() != "BeforeEachDerivedClass")
							continue;

						// The first initializer that throws stops initialization; any remaining
						// ones never run.
						Exception exceptionThrown = method.InvokeStatic(TestContext.ContextProxy);

						if (exceptionThrown != null)
						{
							_exceptionReporter.ReportException(exceptionThrown);
							Passed = false;
							return false;
						}
					}
				}
			}

			ReflectedMethod preceedingClassInitialize = null;

			foreach (var method in FixtureType.Methods.Where(m => m.ImplementsAttributeWithoutInheritance(_names.ClassInitialize)))
			{
				if (!checkClassInitializeMethodIsValid(method))
					continue;

				// Only the first valid ClassInitialize is kept; any later valid ones are ignored.
				if (preceedingClassInitialize == null)
					preceedingClassInitialize = method;
			}

			{
				// If no valid method exists, the null-conditional leaves exceptionThrown null and
				// initialization succeeds.
				Exception exceptionThrown = preceedingClassInitialize?.InvokeStatic(TestContext.ContextProxy);

				if (exceptionThrown != null)
				{
					_exceptionReporter.ReportException(exceptionThrown);
					Passed = false;
					return false;
				}
			}

			return true;
		}

		[DebuggerStepThrough]
		public bool TryCleanup()
		{
			ReflectedMethod preceedingClassCleanup = null;

			foreach (var method in FixtureType.Methods.Where(m => m.ImplementsAttributeWithoutInheritance(_names.ClassCleanup)))
			{
				// This check tests only static and public, not parameters. An invalid method sets
				// Passed to false, yet TryCleanup still returns true unless the chosen method
				// throws.
				if (method.IsStatic && method.IsPublic)
				{
					if (preceedingClassCleanup == null)
						preceedingClassCleanup = method;
				}
				else
				{
					Console.WriteLine("ClassCleanup method must be public, static and have a TestContext parameter");
					Passed = false;
				}
			}

			{
				// The cleanup method is called with no arguments.
				Exception exceptionThrown = preceedingClassCleanup?.InvokeStatic();

				if (exceptionThrown != null)
				{
					_exceptionReporter.ReportException(exceptionThrown);
					Passed = false;
					return false;
				}
			}

			return true;
		}

		public IList<MSTestTest> Tests => _tests;
	}
}
