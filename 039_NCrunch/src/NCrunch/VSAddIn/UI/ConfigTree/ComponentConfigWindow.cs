/*
 * Tool window that shows a tree of configuration nodes, with a property grid for editing the
 * config objects behind the selected nodes. New tree data arrives through
 * ComponentConfigTreeUpdatedEvent on the UI thread. Rebinding the tree reapplies any pending
 * selection and then pushes the tree selection into the grid. Outside callers select components
 * through SelectComponents, which applies at once while the window is open; otherwise it stores
 * project paths in _pendingSelectionProjectFilenames until the next tree update. Colours follow
 * ICrunchConfig and are refreshed on UIColorsChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using nCrunch.Client.Model;
using nCrunch.Common;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.DataAwareSynchronisation;
using NCrunch.VSAddIn.UI.ConfigTree;
using Colors = nCrunch.Core.LightweightColor.Colors;

namespace nCrunch.VSAddIn.UI.ConfigTree
{
    public class ComponentConfigWindow : DataAwareWindow, IComponentConfigWindow
    {
        private readonly ConfigTreeSynchroniser _configTreeSynchroniser = new ConfigTreeSynchroniser();
        /// <summary>
        /// Project file paths waiting to be selected, compared ignoring case; null means there is
        /// no pending selection.
        /// </summary>
        private HashSet<string> _pendingSelectionProjectFilenames; 

        private IContainer components;
        private SplitContainer _splitContainer;
        private PropertyGrid _propertyGrid;
        private ImageList _imageList;
        private DevExpress.XtraTreeList.TreeList _treeList;
        private BindingSource _bindingSource;
        private TreeListColumn nameColumn;
        private TreeListColumn imageColumn;
   
        public ComponentConfigWindow()
        {
            InitializeComponent();
            // Registers this window so other code can get it through the service locator and call
            // SelectComponents.
            ServiceLocator.Instance.AddInstance<IComponentConfigWindow>(this);
            EventRouter.SubscribeTo<UIColorsChangedEvent>(a => UpdateColours());
        }

        protected override void Initialise()
        {
            EventRouter.SubscribeTo<ComponentConfigTreeUpdatedEvent>(OnComponentConfigTreeUpdated, EventSubscriptionThread.UI, null, 500);
            UpdateColours();
        }

        private void UpdateColours()
        {
            var crunchConfig = ServiceLocator.Get<ICrunchConfig>();
            
            _treeList.BindColors(crunchConfig);
            _propertyGrid.ForeColor = _propertyGrid.ViewForeColor = _propertyGrid.HelpForeColor = _propertyGrid.CommandsForeColor = _propertyGrid.CategoryForeColor = System.Drawing.Color.FromArgb(crunchConfig.ToolWindowTextColor);
            // Link colours are blue and red, each tinted with the tool window text colour so they
            // stay readable on the configured background.
            _propertyGrid.CommandsLinkColor = System.Drawing.Color.FromArgb(Colors.Blue.Tint(new LightweightColor(crunchConfig.ToolWindowTextColor), 50).ToArgb());
            _propertyGrid.CommandsActiveLinkColor = System.Drawing.Color.FromArgb(Colors.Red.Tint(new LightweightColor(crunchConfig.ToolWindowTextColor), 50).ToArgb());

            // The help panel and grid lines use the background tinted 25 toward the text colour,
            // which sets them apart from the plain background.
            _propertyGrid.HelpBackColor = _propertyGrid.LineColor = System.Drawing.Color.FromArgb(new LightweightColor(crunchConfig.ToolWindowBackgroundColor).Tint(new LightweightColor(crunchConfig.ToolWindowTextColor), 25).ToArgb());
            _propertyGrid.BackColor = _propertyGrid.ViewBackColor = _propertyGrid.CommandsBackColor = System.Drawing.Color.FromArgb(crunchConfig.ToolWindowBackgroundColor);
            
        }

        protected override bool IsUsable { get { return true; } }
        
        private void OnComponentConfigTreeUpdated(ComponentConfigTreeUpdatedEvent a)
        {
            // Updates that arrive while the window is closed are dropped, and any pending
            // selection is kept for a later update.
            if (!IsOpen)
                return;
            
            // The handler is detached so that rebinding and programmatic selection do not each
            // start a sync. One explicit ForceSelectionSync runs instead, and the finally block
            // reattaches the handler even if binding throws.
            _treeList.SelectionChanged -= OnSelectionChanged;
            try
            {
                _treeList.BindToList(a.TreeNodes);
                // Passing null makes the method use the stored pending set, if there is one.
                SelectComponentsBasedOnPendingSelection(null);
                ForceSelectionSync();
            }
            finally
            {
                _treeList.SelectionChanged += OnSelectionChanged;
            }
        }

        private void ForceSelectionSync()
        {
            // When nothing is selected but a node has focus, the focused node becomes the
            // selection so the grid still shows its object.
            if (_treeList.Selection.Count == 0 && _treeList.FocusedNode != null)
                _treeList.Selection.Add(_treeList.FocusedNode);

            // With several nodes selected, PropertyGrid shows the properties shared by all their
            // config objects.
            _propertyGrid.SelectedObjects = _treeList.Selection.Cast<TreeListNode>().Select(a => ((ConfigTreeNode) _treeList.GetDataRecordByNode(a)).ConfigObject).ToArray();
        }

        /// <summary>
        /// Logs exceptions instead of letting them escape; it wraps tree clearing and the
        /// selection-changed handler.
        /// </summary>
        private static void Try(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                ServiceLocator.Get<IErrorLogger>().LogException(e);
            }
        }

        protected override void ClearData()
        {
            Try(_treeList.ClearNodes);
        }

        public override string Caption { get { return "Component Configuration"; } }

        public void SelectComponents(IEnumerable<UIComponent> componentsToSelect)
        {
            // Components without a SnapshotComponent are ignored. An empty resulting set still
            // clears the current selection when it is applied.
            var projectFilenames = componentsToSelect.Where(a => a.SnapshotComponent != null).Select(a => a.SnapshotComponent.ProjFilePath).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            if (IsOpen)
                SelectComponentsBasedOnPendingSelection(projectFilenames);
            else
                _pendingSelectionProjectFilenames = projectFilenames;
        }

        /// <summary>
        /// An explicit set takes precedence over the pending one. Either way the pending set is
        /// cleared afterwards, so a later update does not apply it again.
        /// </summary>
        private void SelectComponentsBasedOnPendingSelection(HashSet<string> edit)
        {
            var projectFilenames = edit ?? _pendingSelectionProjectFilenames;

            if (projectFilenames == null)
                return;
            
            var validSelections = new List<TreeListNode>();
            foreach (TreeListNode node in _treeList.FlattenTree())
            {
                var configTreeNode = (ConfigTreeNode) _treeList.GetDataRecordByNode(node);

                if (configTreeNode.ProjectFilePath != null && projectFilenames.Contains(configTreeNode.ProjectFilePath))
                    validSelections.Add(node);
            }

            // The first match in flattened order gets focus. For example, if two project nodes
            // match, the first is focused and both are selected.
            if (validSelections.Count > 0)
                _treeList.FocusedNode = validSelections[0];

            // The selection is replaced even when nothing matched, which leaves the tree with no
            // selection.
            _treeList.Selection.Clear();
            foreach (TreeListNode node in validSelections)
                _treeList.Selection.Add(node);

            _pendingSelectionProjectFilenames = null;
        }

        private void TreeList_GetStateImage(object sender, DevExpress.XtraTreeList.GetStateImageEventArgs e)
        {
            // The node's hidden ImageIndex value picks an image from _imageList, whose keys are
            // Solution, Project and Component at positions 0 to 2.
            e.NodeImageIndex = (int) e.Node.GetValue(imageColumn);
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            Try(ForceSelectionSync);
        }

        /// <summary>
        /// Returns the ApplicableDirectory of the first selected node, or null when nothing is
        /// selected.
        /// </summary>
        public string GetApplicableDirectoryForSelectedObject()
        {
            var selectedNode = _treeList.Selection.Cast<TreeListNode>().FirstOrDefault();
            return selectedNode == null ? null : ((ConfigTreeNode)_treeList.GetDataRecordByNode(selectedNode)).ApplicableDirectory;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: the tree sits above the property grid. The tree is bound to
        /// ConfigTreeNode records through Id and ParentId with a null root value, and the hidden
        /// image column feeds the state images.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(ComponentConfigWindow));
            _splitContainer = new SplitContainer();
            _treeList = new DevExpress.XtraTreeList.TreeList();
            imageColumn = new TreeListColumn();
            nameColumn = new TreeListColumn();
            _bindingSource = new BindingSource(components);
            _imageList = new ImageList(components);
            _propertyGrid = new PropertyGrid();
            _splitContainer.Panel1.SuspendLayout();
            _splitContainer.Panel2.SuspendLayout();
            _splitContainer.SuspendLayout();
            ((ISupportInitialize)_treeList).BeginInit();
            ((ISupportInitialize)_bindingSource).BeginInit();
            SuspendLayout();

            _splitContainer.Dock = DockStyle.Fill;
            _splitContainer.Location = new System.Drawing.Point(0, 0);
            _splitContainer.Name = "_splitContainer";
            _splitContainer.Orientation = Orientation.Horizontal;
            _splitContainer.Panel1.Controls.Add(_treeList);
            _splitContainer.Panel2.BackColor = System.Drawing.SystemColors.Window;
            _splitContainer.Panel2.Controls.Add(_propertyGrid);
            _splitContainer.Size = new System.Drawing.Size(784, 539);
            _splitContainer.SplitterDistance = 252;
            _splitContainer.TabIndex = 1;

            _treeList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _treeList.Columns.AddRange(new[] { imageColumn, nameColumn });
            _treeList.DataSource = _bindingSource;
            _treeList.KeyFieldName = "Id";
            _treeList.Location = new System.Drawing.Point(0, 0);
            _treeList.Name = "_treeList";
            _treeList.OptionsBehavior.AllowIncrementalSearch = true;
            _treeList.OptionsBehavior.Editable = false;
            _treeList.OptionsBehavior.EnableFiltering = true;
            _treeList.OptionsMenu.EnableColumnMenu = false;
            _treeList.OptionsMenu.EnableFooterMenu = false;
            _treeList.OptionsSelection.MultiSelect = true;
            _treeList.OptionsView.ShowColumns = false;
            _treeList.OptionsView.ShowIndicator = false;
            _treeList.ParentFieldName = "ParentId";
            _treeList.PreviewFieldName = "Name";
            _treeList.RootValue = null;
            _treeList.Size = new System.Drawing.Size(785, 249);
            _treeList.StateImageList = _imageList;
            _treeList.TabIndex = 0;
            _treeList.GetStateImage += TreeList_GetStateImage;
            _treeList.SelectionChanged += OnSelectionChanged;

            imageColumn.FieldName = "ImageIndex";
            imageColumn.Name = "imageColumn";

            nameColumn.FieldName = "Name";
            nameColumn.MinWidth = 33;
            nameColumn.Name = "nameColumn";
            nameColumn.Visible = true;
            nameColumn.VisibleIndex = 0;
            nameColumn.Width = 92;

            _bindingSource.DataSource = typeof(ConfigTreeNode);

            _imageList.ImageStream = (ImageListStreamer)resources.GetObject("_imageList.ImageStream");
            _imageList.TransparentColor = System.Drawing.Color.Transparent;
            _imageList.Images.SetKeyName(0, "Solution");
            _imageList.Images.SetKeyName(1, "Project");
            _imageList.Images.SetKeyName(2, "Component");

            _propertyGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _propertyGrid.Location = new System.Drawing.Point(3, 0);
            _propertyGrid.Name = "_propertyGrid";
            _propertyGrid.Size = new System.Drawing.Size(778, 280);
            _propertyGrid.TabIndex = 0;

            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(_splitContainer);
            Name = "ComponentConfigWindow";
            Size = new System.Drawing.Size(784, 539);
            _splitContainer.Panel1.ResumeLayout(false);
            _splitContainer.Panel2.ResumeLayout(false);
            _splitContainer.ResumeLayout(false);
            ((ISupportInitialize)_treeList).EndInit();
            ((ISupportInitialize)_bindingSource).EndInit();
            ResumeLayout(false);
        }
    }
}
