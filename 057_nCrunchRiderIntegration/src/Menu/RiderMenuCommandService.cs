using nCrunch.Common.EventPiping;

using System.ComponentModel.Design;
using nCrunch.RiderIntegration.Events;

namespace nCrunch.RiderIntegration.Menu;

/// <summary>
/// Holds the plug-in's menu commands for Rider's menu. Rider asks for a command's state by its id
/// and gets it back as an event; Rider's clicks arrive as MenuItemTriggeredEvents, which AddInMenu
/// invokes through this service.
/// </summary>
public class RiderMenuCommandService : MenuCommandService
{
	private readonly Dictionary<int, MenuCommand> _commandsById = new Dictionary<int, MenuCommand>();

	public RiderMenuCommandService() : base(new ServiceContainer())
	{
		EventRouter.SubscribeTo<RiderMenuStatusUpdateRequested>(menuStatusUpdateRequested);
	}

	public override void AddCommand(MenuCommand command)
	{
		base.AddCommand(command);
		lock (_commandsById)
			_commandsById[command.CommandID.ID] = command;
	}

	public override void RemoveCommand(MenuCommand command)
	{
		base.RemoveCommand(command);
		lock (_commandsById)
			_commandsById.Remove(command.CommandID.ID);
	}

	private void menuStatusUpdateRequested(RiderMenuStatusUpdateRequested e)
	{
		MenuCommand command;
		lock (_commandsById)
			if (!_commandsById.TryGetValue(e.Id, out command))
				return;

		EventRouter.Publish(new RiderMenuStatusUpdatedEvent(e.Id, command.Visible, command.Enabled, command.Checked));
	}
}
