/*
 * A serialisable embedded link that hides one UI warning by running HideWarningsCommand through
 * the contextual command controller, with the warning as the command's object.
 */
using System;
using nCrunch.Client.Model;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;

namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
    [Serializable]
    public class HideWarningLink : IStaticLink
    {
        public HideWarningLink(UIWarning warning)
        {
            UIWarning = warning;
        }

        public string GetLinkText() => "Click here to hide this warning";


        public void SelectLink() => ServiceLocator
		                            .Get<IContextualCommandController>()
		                            .ExecuteContextualCommand<HideWarningsCommand>(new CommandContext().WithObject(UIWarning));



        public bool IsSameAs(IStaticLink linkData)
        {
	        // Two links match when their warnings share the component unique name and warning id;
	        // link text and other warning fields are ignored.
	        if (!(linkData is HideWarningLink))
		        return false;
			
			var hideWarningsLink = (HideWarningLink)linkData;
			return hideWarningsLink.UIWarning.ComponentUniqueName == UIWarning.ComponentUniqueName && hideWarningsLink.UIWarning.WarningId == UIWarning.WarningId;
		}

        public UIWarning UIWarning { get; private set; }
    }
}
