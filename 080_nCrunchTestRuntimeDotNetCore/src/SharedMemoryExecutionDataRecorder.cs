/*
 * Keeps one SharedExecutionMap for each component mapping id and routes line, timing and class
 * markers to it. The constructor that takes specifications writes them into an environment
 * variable, with the current process id in a second one. Both constructors then run initialise,
 * which reads those variables back and builds the maps, so a recorder made later with the
 * parameterless constructor maps the same shared memory. PullExecutionMaps and SetExecutionMaps
 * copy all maps out of and into that memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace nCrunch.TestRuntime.DotNetCore
{
    public class SharedMemoryExecutionDataRecorder : IExecutionDataRecorder, IDisposable
    {
        private static readonly string _specificationEnvironmentVariableName = typeof(SharedMemoryExecutionDataRecorder).Namespace.Replace(".DotNetCore", "") + ".ExecutionMapSpecifications";
        public static readonly string HostProcessIdEnvironmentVariableName = typeof(SharedMemoryExecutionDataRecorder).Namespace.Replace(".DotNetCore", "") + ".HostProcessId";

        /// <summary>
        /// Indexed by component mapping id, with null for ids that have no specification. It is
        /// replaced as a whole at the end of initialise, so readers never see a half-filled array.
        /// </summary>
        private volatile SharedExecutionMap[] _sharedExecutionMapsByComponentMappingId;

        public static bool IsSupported()
        {
            // Tracking needs the host process id variable, which the specification-taking
            // constructor sets.
            return !string.IsNullOrEmpty(getHostProcessId());
        }

        public SharedMemoryExecutionDataRecorder(ExecutionMapSpecification[] mapSpecifications)
        {
            var environmentVariableBuilder = new StringBuilder();
            // Specifications are joined with ':' and null ones are skipped, so Write must not emit
            // ':', or initialise would split one specification into two.
            var appendSeperator = false;

            foreach (var specification in mapSpecifications)
            {
                if (specification == null)
                    continue;

                if (appendSeperator)
                    environmentVariableBuilder.Append(":");
                else
                    appendSeperator = true;

                specification.Write(environmentVariableBuilder);
            }

            Win32.SetEnvironmentVariable(_specificationEnvironmentVariableName, environmentVariableBuilder.ToString());
            // This process id becomes part of every shared mapping name that initialise opens.
            Win32.SetEnvironmentVariable(HostProcessIdEnvironmentVariableName, Win32.GetCurrentProcessId().ToString());

            initialise();
        }

        public SharedMemoryExecutionDataRecorder()
        {
            initialise();
        }

        private void initialise()
        {
            var specificationEnvironmentVariable = Win32.GetEnvironmentVariable(_specificationEnvironmentVariableName);
            var hostProcessId = getHostProcessId();

            var maps = new List<SharedExecutionMap>();
            int highestComponentMappingId = 0;

            // An unset or empty variable leaves the array at length 0, and every Mark call then
            // returns at its bounds check.
            if(!string.IsNullOrEmpty(specificationEnvironmentVariable))
            {
                var environmentVariableLines = specificationEnvironmentVariable.Split(new [] {':'});
                foreach (var readIn in environmentVariableLines)
                {
                    var specification = ExecutionMapSpecification.Read(readIn);
                    maps.Add(new SharedExecutionMap(specification, hostProcessId));
                    highestComponentMappingId = Math.Max(highestComponentMappingId, specification.ComponentMappingId);
                }
                // The length is the highest id plus one; ids 0 and 3 give a 4-slot array with
                // slots 1 and 2 left null.
                highestComponentMappingId++;
            }

            var mapsByComponentMappingId = new SharedExecutionMap[highestComponentMappingId];
            foreach (var map in maps)
                mapsByComponentMappingId[map.Specification.ComponentMappingId] = map;

            _sharedExecutionMapsByComponentMappingId = mapsByComponentMappingId;
        }

        public void Dispose()
        {
            if (_sharedExecutionMapsByComponentMappingId != null)
                foreach (var map in _sharedExecutionMapsByComponentMappingId)
                    map?.Dispose();
        }

        [DebuggerStepThrough]
        public void MarkTestLineExecutionTime(int componentMappingId, int lineMarkerIndex, uint tickCount)
        {
            // Ids past the end of the array are ignored, and ids inside it with no map are skipped
            // by the null check.
            if (componentMappingId >= _sharedExecutionMapsByComponentMappingId.Length)
                return;

            _sharedExecutionMapsByComponentMappingId[componentMappingId]?.MarkTestLineExecutionTime(lineMarkerIndex, tickCount);
        }

        [DebuggerStepThrough]
        public void MarkExecutionOfLine(int componentMappingId, int lineMarkerIndex)
        {
            if (componentMappingId >= _sharedExecutionMapsByComponentMappingId.Length)
                return;

            _sharedExecutionMapsByComponentMappingId[componentMappingId]?.MarkExecutionOfLine(lineMarkerIndex);
        }

        [DebuggerStepThrough]
        public void MarkCoverageOfClass(int componentMappingId, int classIndex)
        {
            if (componentMappingId >= _sharedExecutionMapsByComponentMappingId.Length)
                return;

            _sharedExecutionMapsByComponentMappingId[componentMappingId]?.MarkCoverageOfClass(classIndex);
        }

        private static string getHostProcessId()
        {
            return Win32.GetEnvironmentVariable(HostProcessIdEnvironmentVariableName);
        }

        public TestExecutionMap[] PullExecutionMaps()
        {
            // The result has the same length as the internal array and holds null for each id
            // without a map.
            var map = new TestExecutionMap[ _sharedExecutionMapsByComponentMappingId.Length];
            for (var i = 0; i < map.Length; i++)
            {
                if (_sharedExecutionMapsByComponentMappingId[i] != null)
                    map[i] = _sharedExecutionMapsByComponentMappingId[i].GetExecutionMap();
            }
            return map;
        }

        public void SetExecutionMaps(TestExecutionMap[] maps)
        {
            // maps must be at least as long as the internal array, and a non-null entry is
            // expected only where a map exists for that id.
            for (var i = 0; i < _sharedExecutionMapsByComponentMappingId.Length; i++ )
            {
                if (maps[i] != null)
                    _sharedExecutionMapsByComponentMappingId[i].SetExecutionMap(maps[i]);
            }
        }
    }
}
