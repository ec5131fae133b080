/*
 * Widens a data point filter so it also covers data points in other components that compile the
 * same source file and sit at the same place on the line. The constructor finds the primary data
 * point by trying each code member in the filter's file until one component's instrumentation
 * structure resolves the filter's durable id. It then locates that point in the member's source
 * text. ExpandFilter compares each candidate on the same compiled line against that location. Its
 * matches and the components that took part go into the expanded filter. An expander whose primary
 * point is not found yields null, and the static Expand drops such filters.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Core.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
    public class RdiDataPointFilterExpander
    {
        private readonly IModelDataStore _dataStore;
        private readonly RdiDataPointFilter _filter;
        private readonly IEnumerable<ModelCodeMember> _overlappingMembers;
        private readonly nCrunch.Compiler.RuntimeDataInspection.RdiDataPoint _primaryDataPoint;
        /// <summary>
        /// Seeded with the filter's own data point, so the expanded filter always includes it even
        /// when nothing else matches.
        /// </summary>
        private readonly List<nCrunch.Compiler.RuntimeDataInspection.RdiDataPointDurableId> _overlappingDataPoints;
        private readonly RdiDataPointLocation _primaryDataPointLocation;
        private readonly bool _isValid;
        
        public RdiDataPointFilterExpander(RdiDataPointFilter filter)
        {
            _dataStore = ServiceLocator.Get<IModelDataStore>();
            _filter = filter;
            _overlappingDataPoints = new List<nCrunch.Compiler.RuntimeDataInspection.RdiDataPointDurableId>();
            _overlappingDataPoints.Add(_filter.DataPoint);
            _overlappingMembers = _dataStore.GetCodeMembersByFilePath(_filter.FilterContext.DataPointMemberFilePath);

            nCrunch.Compiler.RuntimeDataInspection.RdiComponentStructure primaryComponentStructure = null;
            ModelCodeMember primaryMember = null;
            // A zero transient id is treated as no match, and the search moves on to the next
            // member.
            foreach (var member in _overlappingMembers)
            {
                primaryComponentStructure = _dataStore.GetModelComponent(member.Component.UniqueName).SnapshotComponent.PrimaryBuildOutput?.InstrumentationOutput?.RdiStructure;
                if (primaryComponentStructure != null)
                {
                    var transientId = primaryComponentStructure.GetDataPointTransientIdFromDurableId(_filter.DataPoint);
                    if (transientId != 0)
                    {
                        _primaryDataPoint = primaryComponentStructure.DataPoints.GetElementByTransientId(transientId);
                        primaryMember = member;
                        break;
                    }
                }
            }
            // If no member matches, primaryComponentStructure may still hold the last member's
            // structure, so primaryMember being null is what marks the filter as unusable.
            if (primaryComponentStructure == null || primaryMember == null)
            {
                _isValid = false;
                return;
            }

            var primarySourceLocator = new GenericRdiDataPointSourceLocator(primaryMember.Content.SplitByLineEndings());
            // The located middle column becomes the reference that every candidate in ExpandFilter
            // is compared against.
            _primaryDataPointLocation = primarySourceLocator.LocateDataPoint(_primaryDataPoint,
                    primaryComponentStructure.DataReferences.GetDataReference(_primaryDataPoint.Reference).GetSimplifiedName(),
                    _filter.FilterContext.DataPointCompiledLineIndex);

            _isValid = true;
        }

        public RdiDataPointExpandedFilter ExpandFilter(ModelTest test)
        {
            // Returning null here lets Expand filter out unresolvable filters.
            if (!_isValid)
                return null;

            var overlappingComponentStructures = new List<int>();
            foreach (var overlappingMember in _overlappingMembers)
            {
                // Components for which the test recorded no runtime data inspection structure are
                // skipped entirely and are not listed in the result.
                var overlappingComponentStructure = test.ExecutionOutput.RdiStructuresByComponent.TryGet(overlappingMember.Component.UniqueName);
                if (overlappingComponentStructure == null)
                    continue;
                var overlappingSourceLocator = new GenericRdiDataPointSourceLocator(overlappingMember.Content.SplitByLineEndings());

                foreach (var overlappingDataPoint in _dataStore.CoverageDatabase.GetDataPointsOnMemberLine(overlappingMember, _filter.FilterContext.DataPointCompiledLineIndex))
                {
                    var dataPoint = overlappingDataPoint;
                    // Cheap checks on reference type and source start column run first; the source
                    // text is searched only for candidates that pass them.
                    if (dataPoint.Reference.Type == _primaryDataPoint.Reference.Type &&
                        dataPoint.SourceColumnStartIndex == _primaryDataPoint.SourceColumnStartIndex)
                    {
                        var dataReference = overlappingComponentStructure.DataReferences.GetDataReference(dataPoint.Reference);
                        var location = overlappingSourceLocator.LocateDataPoint(dataPoint,
                            dataReference.GetSimplifiedName(),
                            _filter.FilterContext.DataPointCompiledLineIndex);

                        // A candidate matches only if its located middle column equals the
                        // primary's and it was not dislocated. For example, columns 10 to 16 give
                        // a middle of 13.
                        if (location.ColumnIndexMiddle == _primaryDataPointLocation.ColumnIndexMiddle && !location.IsDislocated)
                        {
                            _overlappingDataPoints.Add(dataPoint.DurableId);
                        }
                    }
                }

                // Every component with a structure is recorded, even when none of its data points
                // matched.
                overlappingComponentStructures.Add(overlappingComponentStructure.ComponentMappingId);
            }

            // Distinct removes the primary id if it is found again, and any component seen through
            // several members.
            return _filter.Expand(_overlappingDataPoints.Distinct().ToArray(), overlappingComponentStructures.Distinct().ToArray());
        }

        public static RdiDataPointExpandedFilter[] Expand(RdiDataPointFilter[] filters, ModelTest test)
        {
            // Each filter gets its own expander, so the primary data point is resolved again for
            // every filter.
            return filters.Select(f => new RdiDataPointFilterExpander(f).ExpandFilter(test)).WhereNotNull().ToArray();
        }
    }
}
