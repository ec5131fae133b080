/*
 * Defines the Visual Studio tool window panes that each host one DockableWindow type, each
 * subclass choosing its window type and bitmap index. The generic base builds the window through
 * its parameterless constructor and takes its caption. When the frame is created, the pane sets
 * itself as the frame's view helper so the frame can route IVsWindowFrameNotify calls to it.
 * OnShow turns frame shown and hidden notifications into the window's open and close callbacks.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.ComponentModel.Design;
using nCrunch.VSAddIn;
using nCrunch.Common.EventPiping;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI;
using nCrunch.VSAddIn.UI.GridManagement;
using nCrunch.VSAddIn.UI.TestTree;
using nCrunch.VSAddIn.UI.HotSpots;
using nCrunch.VSAddIn.UI.ProcessingQueue;
using nCrunch.VSAddIn.UI.ConfigTree;
using nCrunch.VSAddIn.UI.MetricsTree;
using nCrunch.VSAddIn.UI.StatusIndicator;

namespace nCrunch.VSIntegration2010
{
    /// <summary>
    /// Each subclass fixes the hosted window type and an index into bitmap resource 301; the Guid
    /// attribute identifies the pane type to Visual Studio.
    /// </summary>
    [Guid("AC01D77F-C48E-46D9-B8EA-59B1027F7547")]
    public class GridManagementToolWindowPane : CrunchToolWindowPane<DistributedProcessingWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 1;
        }
    }

    [Guid("6DA21F7A-58DB-45CE-8A78-22E8FF00CB95")]
    public class TestsToolWindowPane : CrunchToolWindowPane<TestsWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 0;
        }
    }

    [Guid("5E181628-52B8-462E-AB4A-E9F6B0C0E140")]
    public class HotSpotsToolWindowPane : CrunchToolWindowPane<HotSpotsWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 0;
        }
    }

    [Guid("BFEB5A3B-C436-4D71-9450-FAC7C527AB92")]
    public class ProcessingQueueToolWindowPane : CrunchToolWindowPane<ProcessingQueueWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 2;
        }
    }

    [Guid("8BAFA59A-D812-4746-8428-E76A063CAFA3")]
    public class ComponentConfigToolWindowPane : CrunchToolWindowPane<ConfigurationWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 3;
        }
    }

    [Guid("4E0252E6-905C-4466-B94E-C0B946FDA83C")]
    public class MetricsToolWindowPane : CrunchToolWindowPane<MetricsTreeWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 4;
        }
    }

    [Guid("4963BEA4-8A53-46F0-912F-7536594A8767")]
    public class StatusIndicatorToolWindowPane : CrunchToolWindowPane<StatusIndicatorWindow>
    {
        protected override int GetBitmapIndex()
        {
            return 5;
        }
    }

    public abstract class CrunchToolWindowPane<PaneControlType> : ToolWindowPane, IVsWindowFrameNotify where PaneControlType : DockableWindow
    {
        private readonly DockableWindow window;
        
        protected abstract int GetBitmapIndex();
        /// <summary>
        /// PaneControlType needs a public parameterless constructor, because it is looked up by
        /// reflection with an empty type list.
        /// </summary>
        public CrunchToolWindowPane()
            : base(null)
        {
            window = (DockableWindow)typeof(PaneControlType).GetConstructor(new Type[0]).Invoke(new object[0]);
            Caption = window.Caption;
            this.BitmapResourceID = 301;
            // Calls the abstract method from the constructor, which works because every override
            // returns a constant and reads no subclass state.
            this.BitmapIndex = GetBitmapIndex();
        }

        /// <summary>
        /// UnknownWrapper passes the pane to the COM frame as IUnknown. This needs Frame to exist,
        /// so it runs from OnToolWindowCreated rather than the constructor.
        /// </summary>
        private void RegisteToolWindowForItsToolWindowOwnerName()
        {
            var p = new UnknownWrapper(this);
            ((IVsWindowFrame)Frame).SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, p);            
        }

        public override IWin32Window Window
        {
            get { return window; }
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            RegisteToolWindowForItsToolWindowOwnerName();
        }

        #region IVsWindowFrameNotify Members

        /// <summary>
        /// Checks IsOpenAccordingToDte before each callback, so repeated shown or hidden
        /// notifications never open or close the window twice. Other show states are ignored, and
        /// S_OK is always returned.
        /// </summary>
        public int OnShow(int fShow)
        {
            switch ((__FRAMESHOW)fShow)
            {
                case __FRAMESHOW.FRAMESHOW_WinShown:
                    if (!window.IsOpenAccordingToDte) window.OnOpenAccordingToDte();
                    break;
                    
                case __FRAMESHOW.FRAMESHOW_WinHidden:
                    if (window.IsOpenAccordingToDte) window.OnCloseAccordingToDte();
                    break;
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Move, size and dock changes need no handling, but each must still return S_OK to the
        /// frame.
        /// </summary>
        public int OnMove()
        {
            return VSConstants.S_OK;
        }

        public int OnSize()
        {
            return VSConstants.S_OK;
        }

        public int OnDockableChange(int fDockable)
        {
             return VSConstants.S_OK;
        }
        #endregion
    }
}
