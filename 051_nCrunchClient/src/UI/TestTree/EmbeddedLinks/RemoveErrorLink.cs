/*
 * A serialisable link that removes one global error through the contextual command controller; two
 * links are equal when their errors share the same Id.
 */
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Client.UI.ContextualCommands.Commands;
using nCrunch.Common;
using nCrunch.Core.GlobalErrorHandling;
using System;

namespace nCrunch.Client.UI.TestTree.EmbeddedLinks
{
    [Serializable]
    public class RemoveErrorLink : IStaticLink
    {
	    private readonly GlobalError _error;

	    public RemoveErrorLink(GlobalError error)
	    {
		    _error = error;
	    }

	    public string GetLinkText() => "Click here to remove this error";

        public void SelectLink() => ServiceLocator
		                            .Get<IContextualCommandController>()
		                            .ExecuteContextualCommand<HideWarningsCommand>(new CommandContext().WithObject(_error));

        public bool IsSameAs(IStaticLink linkData)
        {
	        if (!(linkData is RemoveErrorLink))
		        return false;
			
			var removeErrorLink = (RemoveErrorLink)linkData;
			return removeErrorLink._error.Id == _error.Id;
		}
	}
}
