/*
 * Asks for a scope frame for a line selected in the UI, carrying the data-point filters in force,
 * the screen point of the request, a progress activity id, the frame navigated from and a hint of
 * the wanted scope.
 */
using System;
using System.Drawing;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core.RuntimeDataInspection;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Client.UI.RuntimeDataInspection
{
	public class RdiScopeFrameRequestedEvent : SharedEvent
	{
		/// <summary>
		/// frameIdentifier defaults to default(RdiScopeFrameIdentifier) and forUserInterface to
		/// true, so UI callers can leave both out.
		/// </summary>
		public RdiScopeFrameRequestedEvent(UiScopeFrameIdentifier identifier, RdiDataPointFilter[] activeFilters, Point uiRequestPoint, Guid progressActivityId, RdiScopeFrameIdentifier navigationOriginFrame, RdiScopeDurableId requestedScopeHint, RdiScopeFrameIdentifier frameIdentifier = default, bool forUserInterface = true)
		{
			Identifier = identifier;
			FrameIdentifier = frameIdentifier;
			ForUserInterface = forUserInterface;
			UiRequestPoint = uiRequestPoint;
			ProgressActivityId = progressActivityId;
			ActiveFilters = activeFilters;
			NavigationOriginFrame = navigationOriginFrame;
			RequestedScopeHint = requestedScopeHint;
		}

		public RdiScopeFrameIdentifier FrameIdentifier { get; }
		public bool ForUserInterface { get; }
		public Point UiRequestPoint { get; }
		public Guid ProgressActivityId { get; }
		public RdiDataPointFilter[] ActiveFilters { get; }
		public RdiScopeFrameIdentifier NavigationOriginFrame { get; }
		public RdiScopeDurableId RequestedScopeHint { get; }

		/// <summary>
		/// Keyed by the selected line's document path; unlike the provided event there is no null
		/// check, so Identifier and its SelectedLine must both be set before Key is read.
		/// </summary>
		public override object Key => Identifier.SelectedLine.DocumentFilePath;
		public UiScopeFrameIdentifier Identifier { get; }

		protected override string GetEventSummary()
		{
			return Identifier.ToString();
		}
	}
}
