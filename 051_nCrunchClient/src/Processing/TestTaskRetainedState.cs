/*
 * Groups three pieces of data stored for a test task: class-method data per component, mapping
 * data by component id, and Rdi structures per component. TaskCompletionHandler retrieves this
 * object from TestExecutionTaskStateRetainer by task id. It then passes the three members into
 * TestExecutionCompletedEvent.
 */
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Compiler;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core.Processing;
using nCrunch.TestExecution;

namespace nCrunch.Client.Processing
{
	public class TestTaskRetainedState
	{
		/// <summary>
		/// The dictionaries are kept by reference, so any later change to them also shows in the
		/// published completion event.
		/// </summary>
		public TestTaskRetainedState( IDictionary<ComponentUniqueName, AssemblyClassMethodData> assemblyClassMethodData, IDictionary<int, ComponentMappingData> componentMappingData, Dictionary<ComponentUniqueName, RdiComponentStructure> rdiStructures )
		{
			AssemblyClassMethodData = assemblyClassMethodData;
			ComponentMappingData = componentMappingData;
			RdiStructures = rdiStructures;
		}

		public IDictionary<ComponentUniqueName, AssemblyClassMethodData> AssemblyClassMethodData { get; private set; }
		public IDictionary<int, ComponentMappingData> ComponentMappingData { get; private set; }
		public Dictionary<ComponentUniqueName, RdiComponentStructure> RdiStructures { get; private set; }
	}
}
