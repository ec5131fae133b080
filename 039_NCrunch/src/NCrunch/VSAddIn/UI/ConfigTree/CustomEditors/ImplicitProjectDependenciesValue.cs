/*
 * Holds one component's implicit project dependencies: its unique name plus the included project
 * names, with the empty-list text and item noun handed to TypedStringArrayValue.
 * CopiedProjectDependenciesValue differs only in its type.
 */
using nCrunch.Common;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class ImplicitProjectDependenciesValue : TypedStringArrayValue
    {
        public ImplicitProjectDependenciesValue( ComponentUniqueName uniqueName, string[] includedProjects )
            : base( "No implicit project dependencies", "project", includedProjects )
        {
            UniqueName = uniqueName;
        }

        public ComponentUniqueName UniqueName { get; private set; }
    }

    public class CopiedProjectDependenciesValue : ImplicitProjectDependenciesValue
    {
        public CopiedProjectDependenciesValue( ComponentUniqueName uniqueName, string[] includedProjects ) 
            : base( uniqueName, includedProjects )
        {
        }
    }
}
