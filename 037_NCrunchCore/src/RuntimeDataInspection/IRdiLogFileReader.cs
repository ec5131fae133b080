/*
 * Reads runtime data inspection log files. It is initialised with a log directory and component
 * structures, then counts, steps back through, reads and searches scope frames addressed by scope
 * transient id and frame index.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public interface IRdiLogFileReader
    {
        /// <summary>
        /// Takes the main component structure plus a dictionary of structures keyed by component
        /// mapping id.
        /// </summary>
        void Initialise(DirectoryPath logDirectory, RdiComponentStructure componentStructure, Dictionary<int, RdiComponentStructure> structuresByComponentMappingId);
        uint ReadOuterScopeFrameCount(uint scopeTransientId);
        uint ReadScopeFrameCount(uint scopeTransientId);
        RdiScopeFrameIdentifier GetPreviousScopeFrame(uint scopeTransientId, uint scopeFrameIndex);
        RdiScopeFrame ReadScopeFrame(uint scopeTransientId, uint scopeFrameIndex);
        RdiFrameSearchResult SearchScopeFrames(RdiDataPointExpandedFilter[] filters);
    }
}
