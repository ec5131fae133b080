/*
 * A tree link labelled "Hide warning"; selecting it runs HideWarningsCommand through the
 * contextual command controller, with this link's UIWarning in the command context.
 */
using nCrunch.Common;
using nCrunch.VSAddIn.UI.ContextualCommands;
using nCrunch.VSAddIn.UI.ContextualCommands.Commands;
using nCrunch.Client.Model;

namespace nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks
{
    public class HideWarningLink : IStaticLink
    {
        public string GetLinkText()
        {
            return "Hide warning";
        }

        public void SelectLink()
        {
            var contextualCommandController = ServiceLocator.Get<IContextualCommandController>();
            contextualCommandController.ExecuteContextualCommand<HideWarningsCommand>(new CommandContext().WithObject(UIWarning));
        }

        public bool IsSameAs(IStaticLink linkData)
        {
            // Two links match only when both are HideWarningLinks for the same component and the
            // same warning Id, whatever the instances.
            if (!(linkData is HideWarningLink))
                return false;

            var otherLink = (HideWarningLink) linkData;
            return otherLink.UIWarning.Component == UIWarning.Component && otherLink.UIWarning.Warning.Id == UIWarning.Warning.Id;
        }

        public UIWarning UIWarning { get; private set; }
    }
}
