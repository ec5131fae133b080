/*
 * Shows a status icon whose image is rebuilt from the current state, a spin step and a drawing
 * height. The first UpdateIconState call asks the host to add a container, and the host's callback
 * builds the Image. Later calls redraw the existing Image through its dispatcher. Each redraw
 * checks the state's spinner colors. If there are any, a 100 ms timer queues UI actions that
 * advance the spin step by 5 and redraw. If there are none, that timer is stopped and discarded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Core.Threading;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSAddIn.WpfUI
{
	public class StatusIconPresenter
	{
		/// <summary>
		/// A value of -1 means the height is not fixed yet; createIcon replaces it with the host's
		/// area height.
		/// </summary>
		public double DrawingHeight { get; set; } = -1;
		
		private readonly StatusIconDrawer _drawer;
		protected Image _icon;
		private readonly object _spinStepLockHandle = new object();
		private readonly IStatusIconRenderer _host;
		private readonly ITimer _initialUpdateTimer;
		protected bool _iconVisible;
		/// <summary>
		/// This is volatile because timer callbacks and the dispatcher read it while
		/// UpdateIconState may replace it.
		/// </summary>
		protected volatile StatusIconState _iconState;
		private int _numberOfInitialTriesToPositionTheIcon = 10;

		private bool _allowFirstUseNotification;
		
		public StatusIconPresenter( IStatusIconRenderer host, bool allowFirstUseNotification )
		{
			_host = host;

			_drawer = new StatusIconDrawer();

			_allowFirstUseNotification = allowFirstUseNotification;
			
			// This timer calls spinIcon every 5 seconds once started, separate from the 100 ms
			// spin timer.
			_initialUpdateTimer =
				ServiceLocator.Get<ITimerFactory>()
					.CreateTimer( TimeSpan.FromSeconds( 5 ), spinIcon, true, false );
		}

		public void UpdateIconState( StatusIconState statusIconState )
		{
			_iconState = statusIconState;

			if ( _icon == null )
			{
				createIcon();
				_initialUpdateTimer.Start();
			}
			else
				updateIcon();
		}

		/// <summary>
		/// Sets the Empty state; the spin timer stops at the next update if that state has no
		/// spinner colors.
		/// </summary>
		public void StopSpinning() => UpdateIconState( StatusIconState.Empty );

		private void initialIconUpdater( object sender, EventArgs e )
		{
			if ( _icon == null )
				return;

			if ( _numberOfInitialTriesToPositionTheIcon-- <= 0 )
				_initialUpdateTimer.Stop();

			updateIcon();
		}

		private void spinIcon()
		{
			QueuedActionHandler.QueueUIAction( () =>
			{
				// The lock pairs with the one in createDrawing, so the step is read and written
				// under the same handle.
				lock ( _spinStepLockHandle )
					_spinStep += 5;

				updateIcon();
			} );
		}
		private ITimer _spinTimer;

		private double _spinStep;

		private void ensureTimerIsStarted()
		{
			if ( _spinTimer == null )
			{
				// The timer is created once and reused until ensureTimerIsStopped clears the
				// field.
				_spinTimer = ServiceLocator.Get<ITimerFactory>().CreateTimer( TimeSpan.FromMilliseconds( 100 ), spinIcon, true, false );
				_spinTimer.Start();
			}
		}

		private void ensureTimerIsStopped()
		{
			if ( _spinTimer != null )
			{
				_spinTimer.Stop();
				_spinTimer = null;
			}
		}

		protected void checkIfIconShouldSpin()
		{
			if ( _iconState.SpinnerColors.Length > 0 )
				ensureTimerIsStarted();
			else
				ensureTimerIsStopped();
		}

		protected virtual void updateIcon()
		{
			if ( _icon != null && _icon.Dispatcher != null )
			{
				// The dock panel position is fixed synchronously; the image swap runs later on the
				// icon's dispatcher.
				_host.FixInnerStatusBarDockPanelPosition();

				_icon.Dispatcher.InvokeASync( () =>
				{
					_icon.Source = createDrawing();
					// Width and height copy the new drawing's size, since Stretch is None and
					// sizes change with state.
					_icon.Width = _icon.Source.Width;
					_icon.Height = _icon.Source.Height;
				
					checkIfIconShouldSpin();
				} );
			}

			// The notification shows at most once per presenter, on the first update while
			// allowed; this runs even before the Image exists.
			if (_iconVisible == false && _allowFirstUseNotification)
			{
				_iconVisible = true;
				FirstUseNotification.Show();
			}
		}

		protected virtual void createIcon()
		{
			_host.AddStatusIconContainer( areaHeight =>
			{
				// A height that was already set (0 or more) is kept, so only the first callback's
				// area height is used.
				if ( DrawingHeight < 0 )
					DrawingHeight = areaHeight;

				var drawing = createDrawing();

				_icon = new Image { Source = drawing };
				_icon.Width = _icon.Source.Width;
				_icon.Height = _icon.Source.Height;
				_icon.Cursor = Cursors.Hand;
				_icon.HorizontalAlignment = HorizontalAlignment.Left;
				_icon.Stretch = Stretch.None;

				// This is a no-op hook here; subclasses can configure the Image before it is
				// returned to the host.
				PrepareIcon();

				checkIfIconShouldSpin();
				return _icon;
			} );
		}

		protected virtual void PrepareIcon()
		{
		}

		/// <summary>
		/// The spin step is copied under the lock, so the drawer sees one consistent value.
		/// </summary>
		protected DrawingImage createDrawing()
		{
			double spinStep;
			lock ( _spinStepLockHandle )
				spinStep = _spinStep;

			return _drawer.CreateDrawing( _iconState, spinStep, DrawingHeight );
		}
	}
}
