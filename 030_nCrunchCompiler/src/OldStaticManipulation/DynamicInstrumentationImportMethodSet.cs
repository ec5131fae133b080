/*
 * Imports the runtime coverage listener's methods, along with the `int` and `uint` types, into a
 * target module so injected IL in that module can reference them. Each method is selected by its
 * exact parameter list: `MarkTestLineStart(int, int, ref int, ref uint)`, `ExitMethod(int, ref
 * int, uint)`, `EnsureStackSpaceExists()`, `MarkClassInstanceConstructed(int, int)` and
 * `MarkCodeCoverage(int, int)`. All imports happen once, in the constructor, and the properties
 * only return the stored references.
 */
using Mono.Cecil;
using nCrunch.TestRuntime;

namespace nCrunch.Compiler.OldStaticManipulation
{
	public class DynamicInstrumentationImportMethodSet : IInstrumentationImportMethodSet
	{
		/// <summary>
		/// The references are bound to this module, so one instance should only be used to
		/// instrument code inside that same module.
		/// </summary>
		public DynamicInstrumentationImportMethodSet(ModuleDefinition module)
		{
			markTestLineStartMethodReference = module.Import(typeof(TestCoverageEventListener).GetMethod("MarkTestLineStart", new[] { typeof(int), typeof(int), typeof(int).MakeByRefType(), typeof(uint).MakeByRefType() }));

			exitMethodMethodReference = module.Import(typeof(TestCoverageEventListener).GetMethod("ExitMethod", new[] { typeof(int), typeof(int).MakeByRefType(), typeof(uint) }));

			ensureStackSpaceExistsMethodReference = module.Import(typeof(TestCoverageEventListener).GetMethod("EnsureStackSpaceExists", new System.Type[0]));

			markClassInstanceConstructedMethodReference = module.Import(typeof(TestCoverageEventListener).GetMethod("MarkClassInstanceConstructed", new[] { typeof(int), typeof(int) }));

			markCodeCoverageMethodReference = module.Import(typeof(TestCoverageEventListener).GetMethod("MarkCodeCoverage", new[] { typeof(int), typeof(int) }));

			intTypeReference = module.Import(typeof(int));
			uintTypeReference = module.Import(typeof(uint));
		}

		public MethodReference MarkClassInstanceConstructedMethod => markClassInstanceConstructedMethodReference;

		public MethodReference MarkCodeCoverageMethod => markCodeCoverageMethodReference;

		public MethodReference MarkTestLineStartMethod => markTestLineStartMethodReference;

		public MethodReference ExitMethodMethod => exitMethodMethodReference;

		public MethodReference EnsureStackSpaceExistsMethod => ensureStackSpaceExistsMethodReference;

		public TypeReference IntType => intTypeReference;

		public TypeReference UIntType => uintTypeReference;

		private readonly MethodReference markTestLineStartMethodReference;
		private readonly MethodReference exitMethodMethodReference;
		private readonly MethodReference ensureStackSpaceExistsMethodReference;
		private readonly MethodReference markClassInstanceConstructedMethodReference;
		private readonly MethodReference markCodeCoverageMethodReference;
		private readonly TypeReference intTypeReference;
		private readonly TypeReference uintTypeReference;
	}
}
