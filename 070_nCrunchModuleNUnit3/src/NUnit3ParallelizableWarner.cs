/*
 * After instrumentation, adds a build warning when the assembly's type reference table holds a
 * reference to NUnit.Framework.ParallelizableAttribute. The reference is looked up by its
 * generated type id.
 */
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Types;
using static nCrunch.TestExecution.Warnings;

namespace nCrunch.Module.NUnit3
{
	public class NUnit3ParallelizableWarner : IInstrumentationExtension
	{
		public void PerformPostInstrumentationTasks(CilAssembly assembly, BuildOutput buildOutput)
		{
			var isAffectedByParallelization = assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("NUnit.Framework", "ParallelizableAttribute")).HasValue;
			if (isAffectedByParallelization)
				buildOutput.AddWarning(NUnitParallelizableWarning.Id);
		}
	}
}
