/*
 * Builds PresentableRdiScopeFrame objects from resolved RDI frames and publishes them as
 * RdiScopeFrameProvidedEvent, falling back to an error frame with a message when building throws.
 * Building moves the selected line to the scope's start and reshapes the requested filters around
 * the frame's recorded data points. It then walks the frame and its sub-frames against the
 * coverage database's per-line data for the code member to fill scope, marker and control flow
 * line indexes. Data types come from the test's RDI structures, and the navigation origin line is
 * found last because it reads markers already placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Indexes.Rdi;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Common.Containers;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
  public class RdiDataFramePresenter : IRdiDataFramePresenter
  {
    /// <summary>
    /// Coverage database and code member lookups go through this store, resolved once at
    /// construction.
    /// </summary>
    private IModelDataStore _dataStore;
    public RdiDataFramePresenter()
    {
      _dataStore = ServiceLocator.Get<IModelDataStore>();
    }

    /// <summary>
    /// Without a test the frame carries no test and no aggregated tests; with one, that test is
    /// wrapped and listed as the only aggregated test. Either way there is no top frame, no filters
    /// and an empty navigation origin.
    /// </summary>
    public void ProvideErrorFrame(string message, ModelTest test = null, SelectedDocumentLine documentLine = null, Guid requestId = default(Guid), bool forUserInterface = true)
    {
      if (test == null)
      {
        EventRouter.Publish(
          new RdiScopeFrameProvidedEvent(new PresentableRdiScopeFrame(requestId, null, null, documentLine, null, message, null, RdiScopeFrameIdentifier.Empty, 0, 0, 0)
          {
            ForUserInterface = forUserInterface
          }));
        return;
      }
      
      EventRouter.Publish(
        new RdiScopeFrameProvidedEvent(new PresentableRdiScopeFrame(requestId, new SimplifiedTest(test), new[] { test.TestName }, documentLine, null, message, null, RdiScopeFrameIdentifier.Empty, 0, 0, 0)
        {
          ForUserInterface = forUserInterface
        }));
    }

    /// <summary>
    /// Any exception while building, including the "Scope not found" from getScopeLineIndex, is
    /// logged and turned into an error frame for the same request id, so an event is still
    /// published.
    /// </summary>
    public void ProvideScopeFrame(RdiPersistentScopeFrameRequestData frameRequestData, ResolvedScopeFrame resolvedFrame, TestName[] testsUnderAggregation, SelectedDocumentLine selectedLine, ModelTest test, RdiDataPointFilter[] filters, RdiScopeFrameIdentifier navigationOrigin)
    {
      PresentableRdiScopeFrame result;
      try
      {
        result = createPresentableScopeFrame(frameRequestData, resolvedFrame, testsUnderAggregation, selectedLine, test, filters, navigationOrigin);
      }
      catch (Exception ex)
      {
        ServiceLocator.Get<IErrorHandler>().LogException(ex);
        ProvideErrorFrame("Unable to present the recorded RDI frame: " + ex.Message + ". Select the source location again or rerun the test if the source has changed.", test, selectedLine, frameRequestData.RequestId, frameRequestData.ForUserInterface);
        return;
      }

      EventRouter.Publish(new RdiScopeFrameProvidedEvent(result));
    }

    private PresentableRdiScopeFrame createPresentableScopeFrame(RdiPersistentScopeFrameRequestData frameRequestData, ResolvedScopeFrame resolvedFrame, TestName[] testsUnderAggregation, SelectedDocumentLine selectedLine, ModelTest test, RdiDataPointFilter[] filters, RdiScopeFrameIdentifier navigationOrigin)
    {
      // A null aggregation list falls back to the single given test.
      if (testsUnderAggregation == null)
        testsUnderAggregation = new [] { test.TestName };
      
      if (resolvedFrame != null && resolvedFrame.Frame != null)
      {
        var scopeLine = _dataStore.CoverageDatabase.GetStartingSourceLineOfScope(resolvedFrame.Frame.Scope.DurableId);
        if (scopeLine.HasValue)
        {
          // The scope's stored LineIndex is converted with +1 into the line value
          // SelectedDocumentLine is given.
          selectedLine = new SelectedDocumentLine(scopeLine.Value.Member.FilePath, scopeLine.Value.LineIndex + 1);
        }
      }

      // Durable ids of every data value in the frame and its nested values via
      // GetAllDataValues(true); empty when no frame was resolved.
      var availableDataPoints = resolvedFrame == null || resolvedFrame.Frame == null
        ? new HashSet<RdiDataPointDurableId>()
        : resolvedFrame.Frame.GetAllDataValues(true).Select(v => v.DataPoint.DurableId).ToHashSet();
      
      var persistedFilters = filters;
      
      // Filters are expanded against the test and each is collapsed onto the frame's data points;
      // with no recorded data points the requested filters are kept unchanged.
      if (availableDataPoints.Count > 0 && filters.Length > 0)
      {
        var expandedFilters = RdiDataPointFilterExpander.Expand(filters, test);
        var filterDataPoints = new HashSet<RdiDataPointDurableId>();
        
        if (filters.Length > 0)
        {
          if (resolvedFrame == null || resolvedFrame.Frame == null)
            filterDataPoints.AddRange(expandedFilters.SelectMany(f => f.DataPoints));
          else
            filterDataPoints.AddRange(availableDataPoints);
        }

        persistedFilters = expandedFilters.Select(f => f.Collapse(filterDataPoints)).ToArray();
      }

      // When no frame was resolved, the top frame is null, the message is the resolved frame's
      // failure message if any, and the three frame positions are zero.
      var presentableFrame = new PresentableRdiScopeFrame(frameRequestData.RequestId, new SimplifiedTest(test), testsUnderAggregation, selectedLine, resolvedFrame == null ? null : resolvedFrame.Frame, resolvedFrame?.FailureMessage, persistedFilters, navigationOrigin, resolvedFrame?.FilteredFlatScopeFrameIndex ?? 0, resolvedFrame?.UnfilteredFlatScopeFrameIndex ?? 0, resolvedFrame?.TotalFilteredFlatFrameCountForScope ?? 0) { ForUserInterface = frameRequestData.ForUserInterface };
      
      // Line mapping runs only when a frame exists; otherwise the frame is published with empty
      // line dictionaries.
      if (resolvedFrame != null && resolvedFrame.Frame != null)
      {
        var member = _dataStore.GetCodeMemberById(resolvedFrame.CodeMemberId);
        // The locator places each marker within the member's source text split into lines.
        var dataPointLocator = new GenericRdiDataPointSourceLocator(member.CodeMember.Content.SplitByLineEndings());
        
        // Order matters: control flow mapping reads the scope start lines and markers stored by
        // mapFrameLineIndexes, and the navigation origin search reads DataPointsByLineIndex, which
        // is built from those markers on first access.
        mapFrameLineIndexes(presentableFrame, member, resolvedFrame.Frame, dataPointLocator);
        mapControlFlowLineIndexes(presentableFrame, member, resolvedFrame.Frame, resolvedFrame.Frame.Scope.DurableId);

        identifyDataTypesForAllDataPoints(test, availableDataPoints, presentableFrame);
        
        presentableFrame.NavigationOriginLineIndex = findLineIndexOfNavigationOrigin(presentableFrame.NavigationOriginFrame, availableDataPoints, presentableFrame);

        // Overlay tracking is registered only for UI-bound requests that produced a frame.
        if (frameRequestData.ForUserInterface)
          ServiceLocator.Get<RdiOverlayTracker>().TrackOverlayForRequest(frameRequestData);
      }
        
      return presentableFrame;
    }

    /// <summary>
    /// Every non-null RDI structure of the test output is asked for a transient id of each data
    /// point; an id of zero or less means the structure lacks that point. When several structures
    /// contain it, the last one enumerated sets the type.
    /// </summary>
    private void identifyDataTypesForAllDataPoints(ModelTest test, HashSet<RdiDataPointDurableId> availableDataPoints, PresentableRdiScopeFrame presentableFrame)
    {
      foreach (var dataPoint in availableDataPoints)
      {
        var candidateStructures = test.ExecutionOutput.RdiStructuresByComponent.Values.Where(s => s != null);
        foreach (var structure in candidateStructures)
        {
          var structureDataPointId = structure.GetDataPointTransientIdFromDurableId(dataPoint);
          if (structureDataPointId <= 0)
            continue;
          
          var structureDataPoint = structure.DataPoints.GetElementByTransientId(structureDataPointId);
          var structureReference = structure.DataReferences.GetDataReference(structureDataPoint.Reference);
          presentableFrame.DataTypesByDataPoint[structureDataPoint.DurableId] = structureReference.DataType;
        }
      }
    }

    /// <summary>
    /// Returns -1 for an empty origin or when no data point calls into the origin frame; otherwise
    /// the line of the first matching point found in HashSet enumeration order.
    /// </summary>
    private int findLineIndexOfNavigationOrigin(RdiScopeFrameIdentifier navigationOrigin, HashSet<RdiDataPointDurableId> availableDataPoints, PresentableRdiScopeFrame presentableFrame)
    {
      if (navigationOrigin == RdiScopeFrameIdentifier.Empty)
        return -1;

      foreach (var dataPoint in availableDataPoints)
      {
        var methodCallTarget = presentableFrame.TopFrame.GetMethodCallTarget(dataPoint);
        if (methodCallTarget == navigationOrigin)
        {
          foreach (var lineDataPoints in presentableFrame.DataPointsByLineIndex)
          {
            if (lineDataPoints.Value.Contains(dataPoint))
              return lineDataPoints.Key;
          }
        }
      }
      
      return -1;
    }

    /// <summary>
    /// Recursive: every sub-frame writes into the same dictionaries, so a data point seen in
    /// several frames keeps the location from the last frame visited. Points not found at or after
    /// their scope's start line get no marker.
    /// </summary>
    private void mapFrameLineIndexes(PresentableRdiScopeFrame presentableFrame, ModelCodeMember member, RdiScopeFrame frame,GenericRdiDataPointSourceLocator dataPointLocator)
    {
      var scopeLineIndex = getScopeLineIndex(_dataStore.CoverageDatabase.GetScopesStartingOnMemberLine, member, frame.Scope.DurableId);
      presentableFrame.ScopeStartLineIndexesByScopeDurableId[frame.Scope.DurableId] = scopeLineIndex;
      presentableFrame.ScopeEndLineIndexesByScopeDurableId[frame.Scope.DurableId] = getScopeLineIndex(_dataStore.CoverageDatabase.GetScopesEndingOnMemberLine, member, frame.Scope.DurableId);
      
      foreach (var dataValue in frame.DataValues)
      {
        var dataPointLinePosition = getDataPointLineIndex(member, dataValue.DataPoint.DurableId, scopeLineIndex);
        if (dataPointLinePosition < 0)
          continue;

        presentableFrame.MarkerLocationByDataPoint[dataValue.DataPoint.DurableId] = dataPointLocator.LocateDataPoint(dataValue.DataPoint, dataValue.Name, dataPointLinePosition);
      }

      foreach (var subFrame in frame.SubFrames)
        mapFrameLineIndexes(presentableFrame, member, subFrame, dataPointLocator);
    }

    /// <summary>
    /// Every sub-frame resolves data point origins from the outermost scope's start line, which is
    /// passed down unchanged as outerScopeId.
    /// </summary>
    private void mapControlFlowLineIndexes(PresentableRdiScopeFrame presentableFrame, ModelCodeMember member, RdiScopeFrame frame, RdiScopeDurableId outerScopeId)
    {
      var startingLine = presentableFrame.ScopeStartLineIndexesByScopeDurableId[outerScopeId];
      
      foreach (var path in frame.ControlFlowPaths)
      {
        int lineIndex;

        var originReference = path.Origin;
        if (originReference.IsRelativeToDataPoint)
        {
          if (presentableFrame.MarkerLocationByDataPoint.TryGetValue(originReference.RelativeToDataPoint, out var markerLocation))
            lineIndex = markerLocation.CompiledLineIndex;
          else
            lineIndex = getDataPointLineIndex(member, originReference.RelativeToDataPoint, startingLine);
        }
        else if (!presentableFrame.ScopeStartLineIndexesByScopeDurableId.TryGetValue(originReference.RelativeToScope, out lineIndex))
        {
          lineIndex = -1;
        }

        if (lineIndex < 0)
          continue;
        
        presentableFrame.LineIndexesByControlFlowLine[originReference] = lineIndex + originReference.OffsetInLines;
      }

      foreach (var subFrame in frame.SubFrames)
        mapControlFlowLineIndexes(presentableFrame, member, subFrame, outerScopeId);
    }

    /// <summary>
    /// Scans the member's lines from the first until the retrieval function lists the scope, and
    /// throws if no line does; ProvideScopeFrame turns that exception into an error frame.
    /// </summary>
    private int getScopeLineIndex(Func<ModelCodeMember, int, IEnumerable<RdiScope>> retrievalFunction, ModelCodeMember member, RdiScopeDurableId scopeId)
    {
      for (int i = 0, maxLines = _dataStore.CoverageDatabase.GetLineCountForCodeMember(member); i < maxLines; i++)
      {
        foreach (var scope in retrievalFunction(member, i))
        {
          if (scope.DurableId == scopeId)
            return i;
        }
      }
      throw new Exception("Scope not found");
    }

    /// <summary>
    /// Linear scan from the given line up to the member's line count; -1 when the data point is on
    /// none of those lines.
    /// </summary>
    private int getDataPointLineIndex(ModelCodeMember member, RdiDataPointDurableId dataPointId, int startFromLineIndex = 0)
    {
      for (int i = startFromLineIndex, maxLines = _dataStore.CoverageDatabase.GetLineCountForCodeMember(member); i < maxLines; i++)
      {
        foreach (var dataPoint in _dataStore.CoverageDatabase.GetDataPointsOnMemberLine(member, i))
        {
          if (dataPoint.DurableId == dataPointId)
            return i;
        }
      }

      return -1;
    }
  }
}
