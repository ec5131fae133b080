/*
 * Supplies the shared base for nodes in the test tree, and subclasses supply the contextual
 * object, output text, status text and formatting. Each node keeps display data such as its name,
 * shortened name, processing time, last-run date, image indexes and resource strings, together
 * with its parent link and a list of children. Id and Depth are worked out by walking up through
 * ParentNode. AutoExpand and the contextual-object collection walk down through ChildNodes. The
 * constructor only records the parent, so a node joins its parent's ChildNodes only when
 * AddToParent is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Client.Model;
using nCrunch.Client.Service;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Coverage;
using nCrunch.Core.Instructions;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.ContextualCommands;
using nCrunch.VSAddIn.UI.Dialogs;
using nCrunch.VSAddIn.UI.Output;
using nCrunch.VSAddIn.UI.TestTree;
using nCrunch.VSAddIn.UI.TestTree.EmbeddedLinks;
using nCrunch.VSAddIn.UI.TestTree.TreeNodes;
using nCrunch.VSAddIn.UI.TestTreeData;

namespace NCrunch.VSAddIn.UI.TestTree.TreeNodes
{
    public abstract class TestTreeNode : ITreeNode
    {
        protected readonly SnapshotComponent _component;
        /// <summary>
        /// Created once and handed out as-is by ChildNodes, so callers add to and remove from this
        /// same list; GetNode relies on child names being unique within it.
        /// </summary>
        private readonly IList<TestTreeNode> children = new List<TestTreeNode>();
        private TimeSpan _processingTime;
        /// <summary>
        /// Holds the first result of getStatusString; nothing in this class clears it, so later
        /// changes to the state a subclass reads do not alter Status.
        /// </summary>
        private string _status;
        /// <summary>
        /// Explicit id from the constructor; when null, Id is built from Name and the parent's Id
        /// instead.
        /// </summary>
        private string _id;
        private string _text;
        private string _lastRun;
        private int _imageIndex;
        private string _inclusivelyUsedResources;
        private string _exclusivelyUsedResources;
        private bool _autoExpandRequired;
        private TestTreeNode _parentNode;
        private string _fixtureName;
        private string _shortenedName;
        private string _fullTestName;
        private bool _isOutOfDate;
        private string _testFramework;

        public abstract object GetContextualObject();
        public abstract LinkedOutputText GetTextOutput();
        public abstract string GetBulkTextOutput();

        public abstract bool IsIgnored { get; }
        public abstract void ApplyFormatting();

        /// <summary>
        /// ShortenedName falls back to name when null, and a present lastRun is formatted with the
        /// "d" short-date pattern of the current culture while a null one stays null.
        /// </summary>
        protected TestTreeNode(SnapshotComponent component, string name, string shortenedName, TimeSpan processingTime, DateTime? lastRun, TestTreeNode parentNode, string id = null)
        {
            _id = id;
            _component = component;
            _processingTime = processingTime;
            Name = name;
            ParentNode = parentNode;
            ShortenedName = shortenedName ?? name;
            LastRun = lastRun.HasValue ? string.Format("{0:d}", lastRun) : null;
        }

        /// <summary>
        /// Collects only each listed node's own contextual object, not those of its descendants;
        /// GetAllContextualObjectsContainedByNode does the recursive collection.
        /// </summary>
        public static CommandContext GetCommandContextForNodes(IList<TestTreeNode> nodes)
        {
            var context = new CommandContext();
            context.AddObjects(nodes.Select(n => n.GetContextualObject()));
            return context;
        }

        protected abstract string getStatusString();

        /// <summary>
        /// Attaching is a separate step from construction; each call appends again, so it should
        /// run once per node.
        /// </summary>
        public void AddToParent()
        {
            if (ParentNode != null)
                ParentNode.ChildNodes.Add(this);
        }

        public TestTreeNode GetNode(string nodeName)
        {
            // SingleOrDefault returns null when no child has the name and throws
            // InvalidOperationException when two or more do.
            return ChildNodes.SingleOrDefault(n => n.Name == nodeName);
        }
        
        /// <summary>
        /// Counts parent links up to the root, e.g. a root is 0 and a child of a child of the root
        /// is 2.
        /// </summary>
        public int Depth
        {
            get
            {
                if (ParentNode == null)
                    return 0;

                return ParentNode.Depth+1;
            }
        }

        public string ProcessingTime
        {
            get { return _processingTime.FormatToString(); }
        }
        
        public virtual bool IsPinned
        {
            get { return false; }
        }
        
        public virtual bool IsImpacted
        {
            get { return false; }
        }

        public virtual bool IsPrioritised
        {
            get { return false; }
        }

        public virtual string Categories
        {
            get { return String.Empty; }
        }

        public string Name
        {
            get { return _text; }
            private set { _text = value; }
        }

        public string LastRun
        {
            get { return _lastRun; }
            private set { _lastRun = value; }
        }

        public int ImageIndex
        {
            get { return _imageIndex; }
            protected set { _imageIndex = value; }
        }

        public int SecondaryImageIndex
        {
            get
            {
                return calculateSecondaryImageIndex();
            }
        }

        /// <summary>
        /// Combinations are tested before single flags, so a node that is pinned and impacted but
        /// not prioritised gets PinnedAndImpacted rather than Pinned.
        /// </summary>
        private int calculateSecondaryImageIndex()
        {
            if (IsPinned && IsPrioritised && IsImpacted)
                return (int)TreeImageIndex.PinnedAndPrioritisedAndImpacted;

            if (IsPinned && IsPrioritised)
                return (int)TreeImageIndex.PinnedAndPrioritised;

            if (IsPinned && IsImpacted)
                return (int)TreeImageIndex.PinnedAndImpacted;

            if (IsPrioritised && IsImpacted)
                return (int)TreeImageIndex.PrioritisedAndImpacted;

            if (IsPinned)
                return (int)TreeImageIndex.Pinned;

            if (IsPrioritised)
                return (int)TreeImageIndex.Prioritised;

            if (IsImpacted)
                return (int)TreeImageIndex.Impacted;

            return (int)TreeImageIndex.Blank;
        }

        public string InclusivelyUsedResources
        {
            get { return _inclusivelyUsedResources; }
            protected set { _inclusivelyUsedResources = value; }
        }

        public string ExclusivelyUsedResources
        {
            get { return _exclusivelyUsedResources; }
            protected set { _exclusivelyUsedResources = value; }
        }

        public string Id
        {
            // String.Concat treats a null ParentId as empty, so a root named "Proj" without an
            // explicit id gets "Proj:", and its child "Fix" gets "Fix:Proj:".
            get { return _id ?? String.Concat(Name, ":", ParentId); }
        }

        public bool AutoExpand
        {
            // True when this node or any descendant requires it; the whole subtree is walked again
            // on every read.
            get
            {
                if (AutoExpandRequired)
                    return true;
                return ChildNodes.Any(n => n.AutoExpand);
            }
        }

        public bool AutoExpandRequired
        {
            get { return _autoExpandRequired; }
            set { _autoExpandRequired = value; }
        }

        public string ParentId
        {
            get
            {
                return ParentNode != null ? ParentNode.Id : null;
            }
        }
        
        public TestTreeNode ParentNode
        {
            get { return _parentNode; }
            private set { _parentNode = value; }
        }

        public IList<TestTreeNode> ChildNodes
        {
            get { return children; }
        }

        /// <summary>
        /// Pre-order depth-first walk: this node's object comes first, then each child's subtree in
        /// list order.
        /// </summary>
        public IEnumerable<object> GetAllContextualObjectsContainedByNode()
        {
            var objects = new List<object>();
            objects.Add(GetContextualObject());
            foreach (var childNode in ChildNodes)
                objects.AddRange(childNode.GetAllContextualObjectsContainedByNode());
            return objects;
        }

        protected LinkedOutputText getLinkedOutputFromTest(UITest test)
        {
            // Looks up the current entry in the data store by TestId instead of reading the passed
            // UITest, and returns empty output when there is no entry or no trace output.
            var accurateTestEntry = ServiceLocator.Get<IUIDataStore>().GetTest(test.TestId);
            if (accurateTestEntry == null || accurateTestEntry.TraceOutput == null)
                return new LinkedOutputText();

            var testOutputLinker = new TestOutputTextLinker();
            return testOutputLinker.FormatTestOutputText(accurateTestEntry.TraceOutput.GetText(), accurateTestEntry.ExceptionWording);
        }

        protected string getBulkOutputFromTest(UITest test)
        {
            // Same lookup as getLinkedOutputFromTest, but it returns the raw trace text with no
            // links and no exception wording.
            var accurateTestEntry = ServiceLocator.Get<IUIDataStore>().GetTest(test.TestId);
            if (accurateTestEntry == null || accurateTestEntry.TraceOutput == null)
                return String.Empty;

            return accurateTestEntry.TraceOutput.GetText();
        }

        public string FixtureName
        {
            get { return _fixtureName; }
            set { _fixtureName = value; }
        }

        public string ShortenedName
        {
            get { return _shortenedName; }
            private set { _shortenedName = value; }
        }

        public string FullTestName
        {
            get { return _fullTestName; }
            set { _fullTestName = value; }
        }

        public string Status
        {
            // Computed on first read and cached in _status from then on.
            get { return _status ?? (_status = getStatusString()); }
        }

        public bool IsOutOfDate
        {
            get { return _isOutOfDate; }
            protected set { _isOutOfDate = value; }
        }

        public string TestFramework
        {
            get { return _testFramework; }
            set { _testFramework = value; }
        }

        public virtual void DoubleClick()
        {
        }

        public virtual TestId TestId
        {
            get { return null; }
        }

        /// <summary>
        /// Suffixes go on in a fixed order, e.g. Failed on a node that is both prioritised and
        /// impacted gives "Failed (Prioritised) (Impacted)".
        /// </summary>
        protected string mapStatusString(UITestStatus status)
        {
            var result = mapStatusStringInner(status);
            if (IsPrioritised)
                result += " (Prioritised)";
            if (IsImpacted)
                result += " (Impacted)";
            return result;
        }
        private string mapStatusStringInner(UITestStatus status)
        {
            switch (status)
            {
                case UITestStatus.Passed:
                    return "Passed";
                case UITestStatus.Failed:
                    return "Failed";
                case UITestStatus.NotTestable:
                    return "Not Testable";
                case UITestStatus.Unknown:
                    return "Unknown";
                case UITestStatus.Ignored:
                    return "Ignored";
                case UITestStatus.Inconclusive:
                    return "Inconclusive";
                case UITestStatus.Running:
                    return "Running";
                case UITestStatus.Building:
                    return "Building";
                case UITestStatus.Cancelled:
                    return "Cancelled";
            }
            // Any status not handled above maps to an empty string, to which mapStatusString may
            // still add suffixes.
            return String.Empty;
        }
    }
}
