/*
 * Inherits all behaviour of the include-files editor and adds no members.
 */
using System.Drawing.Design;
using System.Windows.Forms.Design;

namespace nCrunch.VSAddIn.UI.ConfigTree.CustomEditors
{
    public class AdditionalFilesForGridProcessingEditor : AdditionalFilesToIncludeEditor
    {
    }
}
