/*
 * Base for the package's tool window panes: each pane builds its control by reflection, takes the
 * caption from it and picks an icon from bitmap resource 301. Once the frame exists, the pane
 * registers itself as the frame's view helper, so show and hide notifications reach OnShow, which
 * keeps the control's own open state in step with the frame.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using nCrunch.VSAddIn;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSIntegration2010
{
    public abstract class CrunchToolWindowPane<PaneControlType> : ToolWindowPane, IVsWindowFrameNotify where PaneControlType : DockableWindow
    {
        public CrunchToolWindowPane()
            : base(null)
        {
            // PaneControlType needs a public parameterless constructor; otherwise GetConstructor
            // returns null and this call throws.
            _window = (DockableWindow)typeof(PaneControlType).GetConstructor(new Type[] { }).Invoke(new object[] { });
            Caption = _window.Caption;
            BitmapResourceID = 301;
            // This virtual call runs before any subclass constructor body, so overrides must
            // return a value without using subclass fields.
            BitmapIndex = GetBitmapIndex();
        }

        private void RegisterForFrameNotifications()
        {
            var unknownWrapper = new UnknownWrapper(this);
            ((IVsWindowFrame)Frame).SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, unknownWrapper);
        }

        public override IWin32Window Window { get { return _window; } }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            // Comes after the base call, once the frame exists to receive the view helper.
            RegisterForFrameNotifications();
        }

        public int OnShow(int fShow)
        {
            switch (fShow)
            {
                //show
                case (int)__FRAMESHOW.FRAMESHOW_WinShown:
                    // The state check keeps a repeated show notification from opening the control
                    // twice; the hide case works the same way.
                    if (!_window.IsOpenAccordingToDte)
                        _window.OnOpenAccordingToDte();
                    break;

                //hide
                case (int)__FRAMESHOW.FRAMESHOW_WinHidden:
                    if (_window.IsOpenAccordingToDte)
                        _window.OnCloseAccordingToDte();
                    break;

                default:
                    break;
            }

            return VSConstants.S_OK;
        }

        public int OnMove() { return VSConstants.S_OK; }
        public int OnSize() { return VSConstants.S_OK; }
        public int OnDockableChange(int fDockable) { return VSConstants.S_OK; }

        protected abstract int GetBitmapIndex();

        private readonly DockableWindow _window;
    }
}
