/*
 * Builds lookup tables from a set of components and uses them to turn a discovered test into a
 * TestEntryLocation. Code members are indexed by id across all components, and compiled file
 * versions are indexed by the member id of each compiled file in each component's primary build
 * output. GetTestLocation resolves the test's method description through its transient identifier,
 * then uses the method's first line to find the code member, that member's compiled version and
 * the line number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core;
using nCrunch.Compiler;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model
{
    class TestLocator
    {
        private readonly Dictionary<MemberId, ModelCodeMember> _codeMembersInEnvironmentById;
        private readonly Dictionary<MemberId, int> _compiledFileVersionsByIdByComponent;

        public TestLocator(ModelComponent[] componentsInEnvironment)
        {
            // Members from every component share one map, so when two carry the same id only one
            // of them survives.
            _codeMembersInEnvironmentById = componentsInEnvironment.SelectMany(c => c.CodeMembers).ToDictionaryDiscardingDuplicates(m => m.Id, m => m);

            // As with the member map, a duplicate compiled file id keeps only one version for that id.
            _compiledFileVersionsByIdByComponent = componentsInEnvironment
                .SelectMany(c => c.SnapshotComponent.PrimaryBuildOutput.CompiledFiles)
                .ToDictionaryDiscardingDuplicates(c => c.SnapshotComponentMemberId, c => c.SnapshotComponentMemberVersion);
        }

        public TestEntryLocation GetTestLocation(SnapshotComponent component, DiscoveredTest discoveredTest)
        {
            var testDescription = component.PrimaryBuildOutput.ClassMethodData.GetClassMethodDescriptionUsingTransientMethodIdentifier(discoveredTest.TransientIdentifier);

            // A test whose transient identifier has no method description yields null, with
            // nothing logged.
            if (testDescription == null)
	        {
		        return null;
	        }

	        // A missing code member is logged and gives null, while a missing compiled version
	        // below throws.
	        if (_codeMembersInEnvironmentById.TryGet(testDescription.FirstLineOfMethod.SnapshotComponentMemberId) == null)
	        {
		        ServiceLocator.Get<IErrorHandler>().LogError("Code member for test " + discoveredTest.TestName + " was not found");
				return null;
	        }

	        int codeMemberVersion;

            // Once the member is found, a missing compiled version for the same id is treated as
            // an error.
            if (!_compiledFileVersionsByIdByComponent.TryGetValue(testDescription.FirstLineOfMethod.SnapshotComponentMemberId, out codeMemberVersion))
            {
                throw new Exception(string.Format("Unable to find compiled file '{0}' version containing entry point for test '{1}'", testDescription.FirstLineOfMethod.SnapshotComponentMemberId, discoveredTest.TestName));
            }

	        // Passes the one-based line number; TestEntryLocation stores it as a zero-based index.
	        return new TestEntryLocation(_codeMembersInEnvironmentById[testDescription.FirstLineOfMethod.SnapshotComponentMemberId], codeMemberVersion, testDescription.FirstLineOfMethod.LineNumber);
        }
    }
}
