/*
 * Abstract RoutedEvent base that stores the built component and the grid node it concerns.
 */
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using nCrunch.Core;
using nCrunch.Core.Grid;
using nCrunch.Core.Settings;

#nullable enable
namespace nCrunch.Client.Processing;

public abstract class BuildEvent : RoutedEvent
{
	protected BuildEvent(SnapshotComponent component, GridNodeId gridNode)
	{
		this.Component = component;
		this.GridNode = gridNode;
	}

	/// <summary>
	/// Component's setter is public, so it can be reassigned after construction, while GridNode
	/// cannot.
	/// </summary>
	public SnapshotComponent Component { get; set; }
	public GridNodeId GridNode { get; private set; }
}
#nullable restore
