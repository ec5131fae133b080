/*
 * Hosts a DockableWindow subclass inside a Visual Studio tool window and keeps that control's open
 * state in step with the frame. The constructor builds the control and copies its caption. Once
 * the frame exists, the pane registers itself as the frame's view helper so the frame calls its
 * IVsWindowFrameNotify methods. OnShow turns shown and hidden events into open and close calls on
 * the control.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using nCrunch.VSAddIn.UI;

namespace nCrunch.VSIntegration.WindowPanes
{

public abstract class CrunchToolWindowPane < PaneControlType > : ToolWindowPane, IVsWindowFrameNotify
	where PaneControlType : DockableWindow
{

	private readonly DockableWindow dockableWindow;

	public CrunchToolWindowPane() : base( null )
	{
		// PaneControlType needs a public parameterless constructor; otherwise GetConstructor
		// returns null and this line throws.
		dockableWindow = ( DockableWindow ) typeof ( PaneControlType ).GetConstructor( new Type[ 0 ] ).Invoke( new object[ 0 ] );
		Caption = dockableWindow.Caption;
	}

	private void RegisterFrameNotify()
	{
		var e = new UnknownWrapper( this );
		( ( IVsWindowFrame ) Frame ).SetProperty( ( int ) __VSFPROPID.VSFPROPID_ViewHelper, e );
	}

	public override System.Windows.Forms.IWin32Window Window
	{
		get
		{
			return dockableWindow;
		}
	}

	public override void OnToolWindowCreated()
	{
		base.OnToolWindowCreated();

		// Registration waits until here because it uses Frame.
		RegisterFrameNotify();
	}

	public int OnShow( int fShow )
	{
		switch ( ( __FRAMESHOW ) fShow )
		{
			case __FRAMESHOW.FRAMESHOW_WinShown:
				// Only calls the open handler when the control is not already marked open, so
				// repeated shown events cause no second open.
				if ( !dockableWindow.IsOpenAccordingToDte )
					dockableWindow.OnOpenAccordingToDte();
				break;
			case __FRAMESHOW.FRAMESHOW_WinHidden:
				if ( dockableWindow.IsOpenAccordingToDte )
					dockableWindow.OnCloseAccordingToDte();
				break;
		}
		// Zero is S_OK.
		return 0;
	}

	public int OnMove()
	{
		return 0;
	}

	public int OnSize()
	{
		return 0;
	}

	public int OnDockableChange( int fDockable )
	{
		return 0;
	}

}

}
