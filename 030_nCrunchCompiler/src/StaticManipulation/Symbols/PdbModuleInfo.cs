/*
 * Holds the per-module values that the debug-information stream writes into each module record.
 */
namespace nCrunch.Compiler.StaticManipulation.Symbols
{
	internal class PdbModuleInfo
	{
		public byte[] ModuleNameInBytes { get; set; }
		public string ModuleObjectName { get; set; }
		public ushort StreamIndex { get; set; }
		public int SizeOfFunctionData { get; set; }
		public int SizeOfLineData { get; set; }
		public ushort NumberOfFiles { get; set; }
	}
}
