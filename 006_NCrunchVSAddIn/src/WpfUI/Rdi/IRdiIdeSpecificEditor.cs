/*
 * Abstracts the host editor for runtime data inspection overlays. It covers font and character
 * metrics, viewport geometry, the visible line range, line text and positions, mouse and tooltip
 * handling, buffer content, colours, per-line coverage markers and region expansion. Two line
 * index spaces appear, document indexes and viewport indexes, and members whose parameter is named
 * viewportLineIndex take the latter.
 */
using nCrunch.Client;
using nCrunch.Client.Model.CodeCoverage.UI;
using nCrunch.Common.IO;
using nCrunch.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
  public interface IRdiIdeSpecificEditor
  {
    void SuppressToolTips();
    void RestoreToolTips();

    double CodeFontSize { get; }
    double CharWidth { get; }

    double LineHeight { get; }

    double ViewportTop { get; }
    double ViewportLeft { get; }
    double ViewportWidth { get; }
    double ViewportHeight { get; }

    double VisibleViewportHeight { get; }
    double VisibleViewportTop { get; }

    int ViewportLineCount { get; }
    int TabSize { get; }

    double GetLineTopY( int viewportLineIndex );
    double GetLineBottomY( int viewportLineIndex );

    int GetTopVisibleLineIndex();
    int GetBottomVisibleLineIndex();

    double GetXPositionOfTextCharacter( int viewportLineIndex, int columnIndex );

    string GetLineText( int viewportLineIndex );

    /// <summary>
    /// Screen, viewport and canvas positions are separate coordinate spaces;
    /// GetCanvasPointFromScreen maps from screen coordinates to canvas coordinates.
    /// </summary>
    Point GetLocationOnScreen( UIElement uiElement );

    Point GetViewportLocation( UIElement uiElement );

    System.IntPtr GetParentWindowHandle( UIElement uiElement );
    Point GetMousePosition( UIElement uiElement );
    bool IsMouseNotOver<T>();
    bool IsLeftMouseButtonPressed( MouseEventArgs mouseEventArgs );
    bool IsValidViewportPosition( double position );

    FilePath DocumentFilePath { get; }
    bool IsEditorReadyForAttachment { get; }
    int LineCount { get; }
    double ScaleFactor { get; }

    UpdatedEditorContent GetWindowBufferContent();

    LightweightColor GetBackgroundColor();

    Canvas GetTextWindowCanvas();

    /// <summary>
    /// These two methods convert between document and viewport line indexes; give each index-taking
    /// member the kind its parameter name states.
    /// </summary>
    int ConvertDocumentLineIndexToViewportLineIndex( int documentLineIndex );
    int ConvertViewportLineIndexToDocumentLineIndex( int viewportLineIndex );

    double GetLineTop( int lineIndex );

    WpfCoverageMarker GetMarkerForLine( int lineIndex );
    Point GetCanvasPointFromScreen( Point screenPoint );
    void PrepareForAttachment( SelectedDocumentLine selectedDocumentLine );
    void ExpandRegionsBetween( int startLineIndex, int endLineIndex );
    void OnLayoutChanged();
    void BeginUpdate();
    void EndUpdate();
    bool IsMouseOver( UIElement uiElement );
    double GetTopForControl( double desiredTop, UIElement control );
    double GetBoundaryHeightScale();
  }
}
