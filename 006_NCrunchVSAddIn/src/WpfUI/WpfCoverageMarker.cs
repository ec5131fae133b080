/*
 * Draws one coverage marker line as an image and handles its mouse interaction. ApplyMarkerDetails
 * stores the geometry, background color, document path and marker data, then redraws. A redraw
 * picks a style and colors and takes the image from the drawing factory. Mouse handling splits the
 * marker height into a top third (the scope start bracket), a bottom third (the scope end bracket)
 * and the middle. Hovering a bracket highlights the matching marker through the finder. It also
 * publishes a tooltip info request, and the answer arrives through ScopeToolTipInfoProvided.
 * Clicks publish scope frame requests or run the default line command. A right-button release
 * opens a context menu.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using nCrunch.Client.Model;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Client.Model.ModelEvents;
using nCrunch.Client.UI;
using nCrunch.Client.UI.ContextualCommands;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Core;
using nCrunch.Core.Configuration;
using nCrunch.VSAddIn.UI.CoveragePopupWindow;
using nCrunch.VSAddIn.WpfUI.CoverageMarkers;

namespace nCrunch.VSAddIn.WpfUI
{
	public class WpfCoverageMarker : Image
	{
		public Client.Model.CodeCoverage.UI.CoverageMarker Marker { get; private set; }

		public double MarkerWidth { get; private set; }
		protected double MarkerHeight { get; set; }
		public double MarkerTop { get; private set; }

		public virtual IUIScaling UiScaling
		{
			get
			{
				// The scaling service is resolved lazily on first read unless a value was assigned
				// first.
				if (_uiScaling == null)
				{
					_uiScaling = ServiceLocator.Get<IUIScaling>();
				}

				return _uiScaling;
			}
			set => _uiScaling = value;
		}

		/// <summary>
		/// This is set by HandleMouseMove and cleared by HandleMouseLeave.
		/// </summary>
		protected bool _entered;
		protected readonly int _lineIndex;
		private readonly IMarkerDrawingFactory _drawingFactory;
		private LightweightColor _backgroundColor;
		private FilePath _documentFilePath;
		/// <summary>
		/// This blocks repeated info requests while one is awaiting its ScopeToolTipInfoProvided
		/// reply.
		/// </summary>
		private bool _rdiScopeToolTipInfoRequestInProgress;
		private IUIScaling _uiScaling;
		private readonly IWpfCoverageMarkerSettings _wpfCoverageMarkerSettings;
		private readonly IWpfCoverageMarkerFinder _wpfMarkerFinder;
		private ToolTipWindow _toolTipWindow;
		/// <summary>
		/// This keeps the matching marker last looked up, so leaving or moving off the bracket can
		/// clear its highlight too.
		/// </summary>
		private WpfCoverageMarker _otherBrace;
		private MarkerDrawing _markerDrawing;
		/// <summary>
		/// This is passed to the drawing specification, and the constructor sets it to 0.8.
		/// </summary>
		protected double _boundaryHeightScale;
		private readonly ImageSourceBitmapConverter _imageSourceBitmapConverter;
		private bool _contextMenuIsOpen;

		public WpfCoverageMarker(int lineIndex, IWpfCoverageMarkerSettings wpfCoverageMarkerSettings, IMarkerDrawingFactory markerDrawingFactory, IWpfCoverageMarkerFinder wpfMarkerFinder)
		{
			_wpfMarkerFinder = wpfMarkerFinder;
			_drawingFactory = markerDrawingFactory;
			_lineIndex = lineIndex;
			_wpfCoverageMarkerSettings = wpfCoverageMarkerSettings;
			_boundaryHeightScale = 0.8;

			_imageSourceBitmapConverter = new ImageSourceBitmapConverter();
		}

		public virtual bool GetVisibility() => IsVisible;
		
		/// <summary>
		/// After hiding, GetVisibility is false, so coverage bars' scope lookups return null for
		/// this marker until it is drawn again.
		/// </summary>
		public void HideMarker() { Visibility = Visibility.Hidden; }

		public void ApplyMarkerDetails( CoverageMarker marker, Color backgroundColor, double top, double width, double height, FilePath documentFilePath )
		{
			MarkerWidth = width;
			MarkerHeight = height;
			MarkerTop = top;
			// The color is converted to LightweightColor because the visibility check, Tint and
			// Invert work on that type.
			_backgroundColor = new LightweightColor( backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B );
			_documentFilePath = documentFilePath;
			Marker = marker;

			// The redraw clears any highlight and makes the marker Visible again, which undoes
			// HideMarker.
			Redraw( false, false );
		}

		public virtual void Redraw( bool scopeStartHighlighted, bool scopeEndHighlighted )
		{
			drawMarker( MarkerWidth, MarkerHeight, scopeStartHighlighted, scopeEndHighlighted );
		}

		public RdiScopeDurableId StartingScope => Marker.Fields.StartingScope;
		public RdiScopeDurableId EndingScope => Marker.Fields.EndingScope;
		public bool IsScopeStart => !Marker.Fields.StartingScope.IsNull;
		public bool IsScopeEnd => !Marker.Fields.EndingScope.IsNull;
		private bool ToolTipIsOpen => _toolTipWindow != null;

		private void drawMarker( double width, double height, bool scopeStartHighlighted, bool scopeEndHighlighted )
		{
			// Every redraw makes the marker visible.
			Visibility = Visibility.Visible;

			var markerColor = ensureColorIsVisible( Marker.Color );
			var secondaryColor = ensureColorIsVisible( Marker.SecondaryColor );
			// Each brace color goes through Tint with 50 and the background color, or the inverted
			// background when that brace is highlighted.
			var scopeStartBraceColor = markerColor.Tint( scopeStartHighlighted ? _backgroundColor.Invert() : _backgroundColor, 50 );
			var scopeEndBraceColor = ensureColorIsVisible( Marker.Fields.ScopeCloseBraceColor ).Tint( scopeEndHighlighted ? _backgroundColor.Invert() : _backgroundColor, 50 );

			CoverageMarkerStyle style;
			// Style precedence is: entering tests first (the ignored style if any test is
			// ignored), then covering exceptions, then the configured style.
			if ( Marker.EnteringTests.Any() )
				style = Marker.EnteringTests.Any( e => e.IsIgnored ) ? CoverageMarkerStyle.InlineTestIgnored : CoverageMarkerStyle.InlineTest;
			else if (Marker.CoveringExceptions.Any())
				style = CoverageMarkerStyle.InlineException;
			else
				style = _wpfCoverageMarkerSettings.MarkerStyle;

			_markerDrawing = _drawingFactory.GetDrawingBySpecification( new MarkerDrawingSpecification( style, IsScopeStart, IsScopeEnd, height, width, markerColor, secondaryColor, scopeStartBraceColor, scopeEndBraceColor, _boundaryHeightScale ) );

			Source = _markerDrawing.Image;
			// The marker is placed 1 unit from the canvas left and at the top computed by the
			// coverage bar.
			Canvas.SetLeft( this, 1 );
			Canvas.SetTop( this, MarkerTop );
		}

		public byte[] GetBitmap()
		{
			// This reads the last drawing, so it needs at least one prior redraw.
			return _imageSourceBitmapConverter.DrawingImageToByteArray(_markerDrawing.Image);
		}

		public double MarkerDrawingWidth => _markerDrawing.Image.Width;
		public double MarkerDrawingHeight => _markerDrawing.Image.Height;

		/// <summary>
		/// Inversion happens only when the auto-adjust setting is on and the color would be
		/// invisible over the stored background.
		/// </summary>
		private LightweightColor ensureColorIsVisible( LightweightColor color ) => _wpfCoverageMarkerSettings.AutoAdjustMarkerColors && color.IsInvisibleOver( _backgroundColor ) ? color.Invert() : color;

		private void requestRdiScopeFrameForScope( RdiScopeDurableId scopeId, bool isAggregation )
		{
			// The screen cursor position is raised by 30 to give the preferred frame position, and
			// each request gets a fresh Guid.
			var preferredPosition = System.Windows.Forms.Cursor.Position;
			preferredPosition.Y -= 30;
			EventRouter.Publish( new RdiScopeFrameRequestedUsingScopeEvent( isAggregation, _documentFilePath, scopeId, preferredPosition, Guid.NewGuid() ) );
		}

		protected override void OnMouseDown( MouseButtonEventArgs e )
		{
			base.OnMouseDown( e );
			ErrorHandler.DoWithErrorHandling( () => HandleMouseDown( new WpfMouseButtonEventAbstraction( e ) ) );
			// Marking the event handled stops it from bubbling to parent elements.
			e.Handled = true;
		}

		public void HandleMouseDown( IMouseButtonEventAbstraction e )
		{
			if( e.ChangedButton == MouseButtonAbstraction.Left || e.ChangedButton == MouseButtonAbstraction.Right )
			{
				// A pressed right button turns a bracket click into an aggregation request.
				var aggregate = e.RightButton == MouseButtonStateAbstraction.Pressed;
				
				var mouseY = e.GetPosition(this).Y;
				if( MouseCoversScopeStartBracket( mouseY ) )
				{
					requestRdiScopeFrameForScope( StartingScope, aggregate );
					return;
				}

				if( MouseCoversScopeEndBracket( mouseY ) )
				{
					requestRdiScopeFrameForScope( EndingScope, aggregate );
					return;
				}

				// A right click on the middle does nothing here; HandleMouseUp opens the context
				// menu instead.
				if ( !aggregate )
				{
					var context = Marker.CreateCommandContext(System.Windows.Forms.Cursor.Position, _lineIndex + 1, _documentFilePath).WithObject(e.GetParentHandle(this));
					ServiceLocator.Get<IContextualCommandController>().ExecuteDefaultCommand(context);
				}
			}
		}

		protected override void OnMouseUp( MouseButtonEventArgs e )
		{
			base.OnMouseUp( e );
			HandleMouseUp( new WpfMouseButtonEventAbstraction( e ) );
			e.Handled = true;
		}

		public void HandleMouseUp( IMouseButtonEventAbstraction mouseEvent )
		{
			// Leave handling runs first, so releasing a button closes the tooltip and clears all
			// brace highlights.
			HandleMouseLeave( mouseEvent );
			ErrorHandler.DoWithErrorHandling( () =>
			{
				if ( mouseEvent.ChangedButton == MouseButtonAbstraction.Right )
				{
					var mouseY = mouseEvent.GetPosition( this ).Y;
					// Bracket right-clicks were already handled on mouse down, so they get no
					// context menu.
					if ( MouseCoversScopeStartBracket( mouseY ) || MouseCoversScopeEndBracket( mouseY ) )
						return;

					var parentHandle = mouseEvent.GetParentHandle( this );

					// While this is true, HandleMouseMove ignores hovering; the menu's close
					// callback resets it.
					_contextMenuIsOpen = true;

					ContextMenuHelper.OpenContextMenu(
						Marker.CreateCommandContext( System.Windows.Forms.Cursor.Position, _lineIndex + 1, _documentFilePath ).WithObject( parentHandle ),
						UiScaling.GetScalingFactor( parentHandle ),
						() => _contextMenuIsOpen = false );
				}
			} );
		}

		public void ScopeToolTipInfoProvided( RdiScopeToolTipInfoProvidedEvent e )
		{
			// The flag is reset before the checks, so a discarded reply still allows a new
			// request.
			_rdiScopeToolTipInfoRequestInProgress = false;

			// The reply is dropped if the mouse has left, if no info came, or if no tests apply.
			if ( !isTheMouseCurrentlyOverTheMarker() || e.ToolTipInfo == null || e.ToolTipInfo.ApplicableTestCount == 0 )
				return;

			openToolTipWindow( MarkerToolTipType.RdiScope, e.ToolTipInfo );
		}

		protected virtual bool isTheMouseCurrentlyOverTheMarker() => IsMouseOver;

		private void ensureScopeToolTipIsVisible( RdiScopeDurableId scopeId )
		{
			if ( ToolTipIsOpen )
			{
				// A scope tooltip already showing this scope stays open, and no new request is
				// sent.
				if ( _toolTipWindow is ScopeToolTipWindow scopeToolTipWindow && scopeToolTipWindow.ScopeId == scopeId )
					return;

				closeToolTip();
			}

			if ( !_rdiScopeToolTipInfoRequestInProgress )
			{
				_rdiScopeToolTipInfoRequestInProgress = true;
				EventRouter.Publish( new RdiScopeToolTipInfoRequestedEvent( _documentFilePath, _lineIndex, scopeId ) );
			}
		}

		/// <summary>
		/// For example, with height 18, Y below 6 hits the start bracket and Y above 12.06 hits the
		/// end bracket. Callers test the start bracket first, so it wins when both apply.
		/// </summary>
		private bool MouseCoversScopeStartBracket( double mouseY ) => IsScopeStart && mouseY < getHeight() / 3;

		protected virtual double getHeight() => ActualHeight;
		
		private bool MouseCoversScopeEndBracket( double mouseY ) => IsScopeEnd && mouseY > getHeight() * 0.67;

		protected override void OnMouseMove( MouseEventArgs e )
		{
			var eventHandler = new WpfMouseButtonEventAbstraction( e );
			HandleMouseMove( eventHandler );
		}

		public void HandleMouseMove( IMouseButtonEventAbstraction eventHandler )
		{
			ErrorHandler.DoWithErrorHandling( () =>
			{
				_entered = true;

				if ( CoveragePopup.PopupWindowIsOpen || _contextMenuIsOpen )
					return;

				eventHandler.SetMouseCursorToHand();

				var mousePosition = eventHandler.GetCurrentThreadMousePosition( this );

				if ( MouseCoversScopeStartBracket( mousePosition.Y ) )
				{
					// The finder may return null (no visible match) or this marker itself when the
					// scope opens and closes on this line.
					_otherBrace = _wpfMarkerFinder.FindMatchingScopeEndMarker( StartingScope );
					if ( _otherBrace != this )
					{
						Redraw( true, false );
						_otherBrace?.Redraw( false, true );
					}
					else
						Redraw( true, true );
					ensureScopeToolTipIsVisible( StartingScope );
				}
				else if ( MouseCoversScopeEndBracket( mousePosition.Y ) )
				{
					_otherBrace = _wpfMarkerFinder.FindMatchingScopeStartMarker( EndingScope );
					if ( _otherBrace != this )
					{
						Redraw( false, true );
						_otherBrace?.Redraw( true, false );
					}
					else
						Redraw( true, true );
					ensureScopeToolTipIsVisible( EndingScope );
				}
				else
				{
					Redraw( false, false );
					_otherBrace?.Redraw( false, false );

					// Moving from a bracket into the middle swaps a scope tooltip for the line's
					// own tooltip; a line tooltip already open is kept.
					if ( ToolTipIsOpen && ( _toolTipWindow is ScopeToolTipWindow ) )
						closeToolTip();

					if ( !ToolTipIsOpen )
					{
						var toolTipData = new MarkerToolTipSpecification( Marker );
						openToolTipWindow( toolTipData.ToolTipType, toolTipData );
					}
				}
			} );
		}

		public void closeToolTip()
		{
			_toolTipWindow?.CloseToolTip();
			_toolTipWindow = null;
		}

		protected override void OnMouseLeave( MouseEventArgs e )
		{
			HandleMouseLeave( new WpfMouseButtonEventAbstraction( e ) );
		}

		public void HandleMouseLeave( IMouseButtonEventAbstraction mouseButtonEvent )
		{
			ErrorHandler.DoWithErrorHandling( () =>
			{
				_entered = false;
				
				mouseButtonEvent.ResetMouseCursor();

				closeToolTip();
				Redraw( false, false );
				_otherBrace?.Redraw( false, false );
			} );
		}

		/// <summary>
		/// Any current tooltip is closed first. The parameter must be a MarkerToolTipSpecification
		/// for line and message types and an RdiScopeToolTipInfo for scope.
		/// </summary>
		public void openToolTipWindow( MarkerToolTipType toolTipType, object toolTipParameter )
		{
			closeToolTip();

			switch ( toolTipType )
			{
				case MarkerToolTipType.CoverageLine:
					_toolTipWindow = new CoverageToolTipWindow();
					_toolTipWindow.ApplyLineDetails( (MarkerToolTipSpecification) toolTipParameter );		
					break;
				case MarkerToolTipType.Message:
					_toolTipWindow = new MessageToolTipWindow();
					_toolTipWindow.ApplyLineDetails( (MarkerToolTipSpecification) toolTipParameter );
					break;
				case MarkerToolTipType.RdiScope:
					_toolTipWindow = new ScopeToolTipWindow();
					((ScopeToolTipWindow)_toolTipWindow).ApplyScopeDetails((RdiScopeToolTipInfo)toolTipParameter);
					break;
			}

			_toolTipWindow.BindToColors();
			_toolTipWindow.ShowToolTip(this);
		}

		/// <summary>
		/// This refreshes an open line or message tooltip after the marker data changes; scope
		/// tooltips are left as they are.
		/// </summary>
		public void OnUpdated()
		{
			if ( _toolTipWindow == null || _toolTipWindow.ToolTipType == MarkerToolTipType.RdiScope )
				return;

			var details = new MarkerToolTipSpecification(Marker);

			// A change of tooltip type needs a different window class, so the tooltip is reopened
			// instead of updated in place.
			if ( _toolTipWindow.ToolTipType != details.ToolTipType )
			{
				_toolTipWindow.CloseToolTip();
				openToolTipWindow(details.ToolTipType, details);
			}
			else
				_toolTipWindow.ApplyLineDetails(details);
		}
	}
}
