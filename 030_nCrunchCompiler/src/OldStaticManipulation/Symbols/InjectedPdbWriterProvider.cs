/*
 * Hands Mono.Cecil the symbol writer given at construction when a file name is used. Requests by
 * stream get null.
 */
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
	public class InjectedPdbWriterProvider : ISymbolWriterProvider
	{
		private ISymbolWriter _writer;

		public InjectedPdbWriterProvider (ISymbolWriter writer)
		{
			_writer = writer;
		}

		public ISymbolWriter GetSymbolWriter (ModuleDefinition module, string fileName)
		{
			return _writer;
		}

		public ISymbolWriter GetSymbolWriter (ModuleDefinition module, Stream symbolStream)
		{
			return null;
		}
	}
}
