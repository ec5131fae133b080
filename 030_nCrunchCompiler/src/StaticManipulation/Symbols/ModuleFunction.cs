/*
 * Pairs a function's stored symbol record with its Cecil method definition, plus a settable source
 * file path, so symbol writers can read both together.
 */
using Mono.Cecil;
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	internal class ModuleFunction
	{
		public ModuleFunction(StoredFunction storedFunction, MethodDefinition definition)
		{
			StoredFunction = storedFunction;
			Definition = definition;
		}

		public StoredFunction StoredFunction { get; private set; }
		public MethodDefinition Definition { get; private set; }
		public string FilePath { get; set; }
	}
}
