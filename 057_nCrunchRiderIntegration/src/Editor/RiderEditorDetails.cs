/*
 * Holds a serializable snapshot of an editor's layout (font metrics, viewport, per-line top
 * coordinates, inlay widths) and maps a vertical position to the line drawn at it. The lookup
 * binary-searches TextCoordinates, which must be sorted ascending.
 */
using nCrunch.Core;

namespace nCrunch.RiderIntegration.Editor;

[Serializable]
public class RiderEditorDetails
{
    public Guid EditorGuid { get; set; }
    public string Font { get; set; }
    public double FontSize { get; set; }
    public double CharWidth { get; set; }
    public double LineHeight { get; set; }
    public double ViewportWidth { get; set; }
    public double ViewportHeight { get; set; }
    public LightweightColor BackgroundColor { get; set; }
    public double[] TextCoordinates { get; set; }
    public int XOffset { get; set; }
    public int YOffset { get; set; }
    public int TabSize { get; set; }
    public int ScrollPosition { get; set; }
    public nint EditorWindowHandle { get; set; }
    public double ScalingFactor { get; set; }
    public RiderInlayCoordinate[] InlayCoordinates { get; set; }

    [Serializable]
    public class RiderInlayCoordinate
    {
        public int Line { get; set; }
        public int Column { get; set; }
        public int Width { get; set; }
    }

    public RiderEditorLine FindEditorLineByTopPosition(double top)
    {
        if (TextCoordinates == null || TextCoordinates.Length == 0)
            return RiderEditorLine.Empty;

        int? result = -1;
        int low = 0, high = TextCoordinates.Length - 1;
        while (low <= high)
        {
            int mid = low + (high - low) / 2;
            if (TextCoordinates[mid] <= top)
            {
                result = mid;
                low = mid + 1;
            }
            else
                high = mid - 1;
        }

        // A position above the first line's top matches no line and yields Empty.
        if (result.Value < 0)
            return RiderEditorLine.Empty;

        return new RiderEditorLine { Top = TextCoordinates[result.Value], Height = GetLineHeight(result.Value), LineIndex = result.Value };
    }

    /// <summary>
    /// A line's height is the gap to the next line's top; the last line has no next top, so it uses
    /// LineHeight.
    /// </summary>
    public double GetLineHeight(int lineIndex)
        => lineIndex == TextCoordinates.Length - 1 ? LineHeight : TextCoordinates[lineIndex + 1] - TextCoordinates[lineIndex];
}

public struct RiderEditorLine
{
    /// <summary>
    /// LineIndex -1 marks that no line was found.
    /// </summary>
    public static RiderEditorLine Empty = new RiderEditorLine { LineIndex = -1 };
    public int LineIndex;
    public double Top;
    public double Height;
}
