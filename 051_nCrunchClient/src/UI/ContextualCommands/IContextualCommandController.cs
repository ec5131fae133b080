/*
 * Builds a WinForms context menu for a command context, with optional caching and display scaling,
 * and checks or runs commands against that context. A command is chosen by generic type, by Type
 * object, or as the context's default.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace nCrunch.Client.UI.ContextualCommands
{
	public interface IContextualCommandController
	{
		ContextMenuStrip GetContextMenuForContext(CommandContext context, bool useCache = true, double scalingFactor = 1.0, double systemDpi = 1.0);

		bool CanExecuteCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand;

		void ExecuteContextualCommand<CommandType>(CommandContext context) where CommandType : IContextualCommand;

		void ExecuteContextualCommand(Type commandType, CommandContext context);

		void ExecuteDefaultCommand(CommandContext context);
    }
}
