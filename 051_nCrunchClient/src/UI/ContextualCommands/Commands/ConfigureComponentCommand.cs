/*
 * Lets the user open configuration for one or more selected components. Execute casts every
 * selected object to ComponentUniqueName and publishes a ConfigureComponentsEvent carrying that
 * array; acting on it is left to the event's subscribers. The command sits at the top level of the
 * menu rather than in a submenu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.EventPiping;
using StringExtensions = nCrunch.Common.StringExtensions;

namespace nCrunch.Client.UI.ContextualCommands.Commands
{
    /// <summary>
    /// Shared event whose only payload is the chosen component names. It supplies no summary text.
    /// </summary>
    public class ConfigureComponentsEvent : SharedEvent
    {
        public ConfigureComponentsEvent(ComponentUniqueName[] components)
        {
            Components = components;
        }

        public ComponentUniqueName[] Components { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }

    public class ConfigureComponentCommand : IContextualCommand
    {
        public IDictionary<string, object> GetSubmenuData()
        {
            return null;
        }

        public Type[] GetApplicableContextualObjectTypes()
        {
            return new[]
                   {
                       typeof (ComponentUniqueName),
                   };
        }

        public string GetName(object[] contextualObjects, string adjective)
        {
            // Pluralises on the total selection count, so two components give "components" and one
            // gives "component".
            return "Configure" + adjective + "component".PluraliseWhere(contextualObjects.Length > 1);
        }

        public string SubmenuName => null;

        public void Execute(object[] contextualObjects)
        {
            // Cast throws InvalidCastException for any object that is not a ComponentUniqueName,
            // the only type this command declares. Unlike the test commands, this publishes
            // directly without queuing engine work.
            EventRouter.Publish(new ConfigureComponentsEvent(contextualObjects.Cast<ComponentUniqueName>().ToArray()));
        }

        public bool CanExecute(object[] contextualObjects)
        {
            return contextualObjects.Any();
        }

        public int Precedence => 41;

        public Image Image => ContextualCommandResources.Configure;
    }
}
