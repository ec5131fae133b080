/*
 * Holds one recorded RDI scope frame together with what a display needs to draw it: the test and
 * its marker colours, the applied data point filters, the frame's position among filtered frames,
 * and line indexes for scope starts and ends, data point markers and control flow lines.
 * RdiDataFramePresenter fills the line dictionaries after construction. MapLineIndexes later
 * shifts the stored lines and columns through a line map, dropping scopes and control flow lines
 * whose line maps to a negative index. DataPointsByLineIndex is a reverse index over the marker
 * locations that is built lazily and not serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.Indexes.Rdi;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.ModuleManagement;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.ChangeTracking;
using nCrunch.Core.ProjectItems;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Core.Settings;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
  [Serializable]
  public class PresentableRdiScopeFrame
  {
    public Guid RequestId { get; }
    private string _message;
    public string Message => _message;
    /// <summary>
    /// Defaults to true; the presenter overrides it with the flag carried by the originating
    /// request.
    /// </summary>
    public bool ForUserInterface { get; set; } = true;

    public LightweightColor ActiveMarkerColor { get; private set; }
    public LightweightColor InactiveMarkerColor { get; private set; }
    /// <summary>
    /// Position of this frame among frames of the same scope, with and without filtering, plus the
    /// filtered total; error frames pass zero for all three.
    /// </summary>
    public uint TotalFilteredFlatFrameCountForScope { get; set; }
    public uint FilteredFlatScopeFrameIndex { get; set; }
    public uint UnfilteredFlatScopeFrameIndex { get; private set; }

    public SimplifiedTest? Test { get; }
    public TestName[] TestsUnderAggregation { get; }
    public SelectedDocumentLine SelectedLine { get; }
    public RdiScopeFrame TopFrame { get; }
    public RdiDataPointFilter[] DataPointFilters { get; }
    
    public Dictionary<RdiScopeDurableId,int> ScopeStartLineIndexesByScopeDurableId { get; }
    public Dictionary<RdiScopeDurableId,int> ScopeEndLineIndexesByScopeDurableId { get; }
    public Dictionary<RdiDataPointDurableId, RdiDataPointLocation> MarkerLocationByDataPoint { get; }
    public Dictionary<RdiDataPointDurableId, RdiDataReferenceDataType> DataTypesByDataPoint { get; }
    public Dictionary<RdiControlFlowLineDurableId,int> LineIndexesByControlFlowLine { get; }
    
    public RdiScopeFrameIdentifier NavigationOriginFrame { get; }
    public int NavigationOriginLineIndex { get; set; }

    public ModuleTypeReference[] DataViewersByDataTypeHandlerId { get; }

    /// <summary>
    /// Excluded from serialization, so after deserialization the field is null and the getter
    /// rebuilds it from MarkerLocationByDataPoint.
    /// </summary>
    [NonSerialized]
    private ListDictionary<int,RdiDataPointDurableId> _dataPointsByLineIndex;

    public ListDictionary<int, RdiDataPointDurableId> DataPointsByLineIndex
    {
      get
      {
        // Built once and then cached, so markers added to MarkerLocationByDataPoint after the
        // first read are not reflected; the presenter places all markers before it first reads
        // this.
        if (_dataPointsByLineIndex != null)
          return _dataPointsByLineIndex;
        
        _dataPointsByLineIndex = new ListDictionary<int, RdiDataPointDurableId>();
        foreach (var markerLocation in MarkerLocationByDataPoint)
          _dataPointsByLineIndex.Add(markerLocation.Value.LineIndex, markerLocation.Key);
        return _dataPointsByLineIndex;
      }
    }

    public PresentableRdiScopeFrame(Guid requestId, SimplifiedTest? test, TestName[] testsUnderAggregation, Model.CodeCoverage.UI.SelectedDocumentLine selectedLine, RdiScopeFrame topFrame, string message, RdiDataPointFilter[] dataPointFilters, RdiScopeFrameIdentifier navigationOriginFrame, uint filteredFlatScopeFrameIndex, uint unfilteredFlatScopeFrameIndex, uint totalFilteredFlatFrameCountForScope)
    {
      RequestId = requestId;
      Test = test;
      TestsUnderAggregation = testsUnderAggregation;
      
      SelectedLine = selectedLine;
      TopFrame = topFrame;
      ScopeStartLineIndexesByScopeDurableId = new Dictionary<RdiScopeDurableId, int>();
      ScopeEndLineIndexesByScopeDurableId = new Dictionary<RdiScopeDurableId, int>();
      MarkerLocationByDataPoint = new Dictionary<RdiDataPointDurableId, RdiDataPointLocation>();
      LineIndexesByControlFlowLine = new Dictionary<RdiControlFlowLineDurableId, int>();
      DataTypesByDataPoint = new Dictionary<RdiDataPointDurableId, RdiDataReferenceDataType>();
      _message = message;
      // The inactive colour always comes from the no-coverage setting, while the active colour is
      // set only when a test is supplied.
      InactiveMarkerColor = ServiceLocator.Get<ClientSettings>().MarkerColorNoCoverage.Get<LightweightColor>();
      DataPointFilters = dataPointFilters;
      NavigationOriginFrame = navigationOriginFrame;
      FilteredFlatScopeFrameIndex = filteredFlatScopeFrameIndex;
      UnfilteredFlatScopeFrameIndex = unfilteredFlatScopeFrameIndex;
      TotalFilteredFlatFrameCountForScope = totalFilteredFlatFrameCountForScope;

      if (test != null)
        SetActiveMarkerColor(test.Value);
    }

    /// <summary>
    /// Passing tests take the passing-coverage colour and all others the failing one; an
    /// out-of-date result fades whichever colour was picked.
    /// </summary>
    public void SetActiveMarkerColor(SimplifiedTest test)
    {
      var activeColor = test.IsPass
        ? ServiceLocator.Get<ClientSettings>().MarkerColorPassingCoverage.Get<LightweightColor>()
        : ServiceLocator.Get<ClientSettings>().MarkerColorFailingCoverage.Get<LightweightColor>();
      
      if (test.IsOutOfDate)
        activeColor = activeColor.Fade();
      
      ActiveMarkerColor = activeColor;
    }

    /// <summary>
    /// A data point without any recorded marker location counts as dislocated, so callers treat
    /// unlocated and dislocated points alike.
    /// </summary>
    public bool DataPointIsDislocated(RdiDataPointValue dataPointValue)
    {
      var markerLocation = MarkerLocationByDataPoint.TryGet(dataPointValue.DataPoint.DurableId);
      if (markerLocation == null)
        return true;
      return markerLocation.IsDislocated;
    }

    /// <summary>
    /// Frames match only when both have a top frame with the same scope durable id and their filter
    /// arrays are equal element by element in the same order. The top frame check runs first, so
    /// error frames, which have neither a top frame nor filters, return false before their filters
    /// are read.
    /// </summary>
    public bool MatchesFiltersAndScope(PresentableRdiScopeFrame other)
    {
      if (TopFrame == null || other.TopFrame == null)
        return false;

      if (TopFrame.Scope.DurableId != other.TopFrame.Scope.DurableId)
        return false;

      if (DataPointFilters.Length != other.DataPointFilters.Length)
        return false;

      for (var i = 0; i < DataPointFilters.Length; i++)
      {
        if (!DataPointFilters[i].Equals(other.DataPointFilters[i]))
          return false;
      }
      
      return true;
    }

    public void MapLineIndexes(DocumentLineMap lineMap, LineColumnMapIndex columnMapIndex)
    {
      // Pairs are snapshotted before clearing because the same collection is refilled under the
      // updated line keys.
      var dataPoints = DataPointsByLineIndex.ToArray();
      DataPointsByLineIndex.Clear();
      foreach (var dataPoint in dataPoints)
      {
        var updatedLineIndex = lineMap.GetUpdatedLineForLine(dataPoint.Key);
        DataPointsByLineIndex.AssignList(updatedLineIndex, dataPoint.Value);
      }
      
      // A control flow line whose updated index is negative is dropped; the others are stored
      // again under their own key.
      var paths = LineIndexesByControlFlowLine.ToArray();
      LineIndexesByControlFlowLine.Clear();
      foreach (var path in paths)
      {
        var updatedLineIndex = lineMap.GetUpdatedLineForLine(path.Value);
        if (updatedLineIndex < 0)
        {
          LineIndexesByControlFlowLine.Remove(path.Key);
          continue;
        }
        LineIndexesByControlFlowLine[path.Key] = updatedLineIndex;
      }

      // Marker lines are mapped before columns because each column map is looked up by the
      // marker's updated line index.
      foreach (var marker in MarkerLocationByDataPoint)
        marker.Value.MapLineIndexes(lineMap);
      
      foreach (var marker in MarkerLocationByDataPoint)
      {
        var columnMap = columnMapIndex.GetColumnMapForLine(marker.Value.LineIndex);
        // Markers on a line with no column map, or with the empty map, keep their columns as they
        // were.
        if (columnMap == null || columnMap == DocumentLineColumnMap.Empty)
          continue;
        marker.Value.MapColumnIndexes(columnMap);
      }

      mapScopes(lineMap, ScopeStartLineIndexesByScopeDurableId);
      mapScopes(lineMap, ScopeEndLineIndexesByScopeDurableId);
    }

    private void mapScopes(DocumentLineMap lineMap, Dictionary<RdiScopeDurableId, int> scopeLineIndexes)
    {
      var startingLines = scopeLineIndexes.ToArray();
      scopeLineIndexes.Clear();
      foreach (var scope in startingLines)
      {
        var updatedLine = lineMap.GetUpdatedLineForLine(scope.Value);
        if (updatedLine >= 0)
          scopeLineIndexes[scope.Key] = updatedLine;
      }
    }
  }
}
