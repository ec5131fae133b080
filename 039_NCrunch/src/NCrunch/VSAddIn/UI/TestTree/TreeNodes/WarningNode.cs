/*
 * Shows one warning in the test tree, optionally tied to a component. With a component, the
 * display name carries the component's DteName in brackets, and the id also appends the
 * component's UniqueName so the same warning gets a distinct id under each component. Its text
 * output is the warning description followed by a link that hides the warning. It has no bulk
 * output, status text or processing time.
 */
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;
using NCrunch.VSAddIn.UI.TestTree.TreeNodes;

namespace nCrunch.VSAddIn.UI.TestTree.TreeNodes 
{
    public class WarningNode : TestTreeNode
    {
        private readonly UIWarning _warning;

        /// <summary>
        /// Passes no shortened name, a zero processing time, no last run and no parent, so the base
        /// uses the name as ShortenedName.
        /// </summary>
        public WarningNode(SnapshotComponent component, UIWarning warning)
            : base(component,
                getWarningName(component, warning), 
                null, 
                default(System.TimeSpan),
                null, 
                null, 
                getWarningId(component, warning))
        {
            _warning = warning;
        }

        private static string getWarningId(SnapshotComponent component, UIWarning warning)
        {
            string id = getWarningName(component, warning);
            // For example, warning "X" on a component with DteName "P" and UniqueName "U" gets the
            // id "[P] X:U".
            if (component != null)
                id += ":" + component.UniqueName;

            return id;
        }

        private static string getWarningName(SnapshotComponent component, UIWarning warning)
        {
            if (component == null)
                return warning.Warning.Name;

            return string.Format("[{0}] {1}", component.DteName, warning.Warning.Name);
        }

        public override object GetContextualObject()
        {
            return _warning;
        }

        public override LinkedOutputText GetTextOutput()
        {
            // With HintText present, Description acts as a format string and HintText fills its
            // {0}; the object cast passes it as one argument.
            string warningText = _warning.HintText == null ? _warning.Warning.Description : string.Format(_warning.Warning.Description, (object)_warning.HintText);
            return new LinkedOutputText()
                .AddText(warningText)
                .AddLineEnding()
                .AddLineEnding()
                .AddStaticLink(new HideWarningLink(_warning));
        }

        public override string GetBulkTextOutput()
        {
            return string.Empty;
        }

        public override bool IsIgnored
        {
            get { return false; }
        }

        public override void ApplyFormatting()
        {
            ImageIndex = (int)TreeImageIndex.WarningIcon;
        }

        protected override string getStatusString()
        {
            return string.Empty;
        }
    }
}
