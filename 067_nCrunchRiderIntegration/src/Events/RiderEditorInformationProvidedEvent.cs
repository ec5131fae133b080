using System;
using JetBrains.Annotations;
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.RiderIntegration.Events
{
    /// <summary>
    ///     Carries the information for use when rendering inlays, gutter markers and annotation icons into an editor's area
    /// </summary>
    public class RiderEditorInformationProvidedEvent : RiderSharedEvent
    {
        /// <summary>
        ///     The GUID to identify the window hosting the document viewer containing the editor
        /// </summary>
        public Guid EditorGuid { get; }

        /// <summary>
        ///     The font used to draw text in the editor
        /// </summary>
        public string Font { get; set; }

        /// <summary>
        ///     The font size (in points) for text at 100% zoom in ReSharper / Rider, without any resolution or scaling factors
        /// </summary>
        public double FontSize { get; set; }

        /// <summary>
        ///     The width of a single character in unscaled points
        ///     (this is part of the workaround for running at 200% zoom in R#, as we need to manually scale it back down by 50%)
        ///     (at 100% zoom in R#, the font size is typically 13 real points, but is reported as 26, so when scaling we need to use 26 typically)
        /// </summary>
        public double CharWidth { get; set; }

        /// <summary>
        ///     The height of a single line of text, in unscaled points
        ///     (this is part of the workaround for running at 200% zoom in R#, as we need to manually scale it back down by 50%)
        ///     (at 100% zoom in R#, the line height is typically 15.54 real points, but is reported as 31, so when scaling we need to use 31 typically)
        /// </summary>
        public double LineHeight { get; set; }

        /// <summary>
        ///     The width of the editor's viewport, in scaled points
        /// </summary>
        public double ViewportWidth { get; set; }

        /// <summary>
        ///     The height of the editor's viewport, in scaled points
        /// </summary>
        public double ViewportHeight { get; set; }

        /// <summary>
        ///     The theme's normal background colour for the editor
        /// </summary>
        public LightweightColor BackgroundColor { get; set; }

        /// <summary>
        ///     The positions in screen pixels at which each document line should be drawn
        /// </summary>
        public double[] TextCoordinates { get; set; }

        /// <summary>
        ///     The X offset to add to edge annotation icons, in unscaled points
        /// </summary>
        public int XOffset { get; set; }

        /// <summary>
        ///     The Y offset to add to edge annotation icons, in unscaled points
        /// </summary>
        public int YOffset { get; set; }

        /// <summary>
        ///     The size of one TAB character in the editor
        /// </summary>
        public int TabSize { get; set; }

        /// <summary>
        ///     The current horizontal scroll position of the editor
        /// </summary>
        public int ScrollPosition { get; set; }

        /// <summary>
        ///     The top-level window handle of the document viewer hosting the editor
        /// </summary>
        public IntPtr EditorWindowHandle { get; set; }

        /// <summary>
        ///     The current zoom level, as a fraction (1.0 = 100%)
        /// </summary>
        public double ScalingFactor { get; set; }

        /// <summary>
        ///     The current inlay coordinates, as measured previously and captured by nCrunch
        /// </summary>
        public RiderInlayCoordinate[] InlayCoordinates { get; set; }

        /// <summary>
        ///     Carries the information for use when rendering inlays, gutter markers and annotation icons into an editor's area
        /// </summary>
        public RiderEditorInformationProvidedEvent(Guid editorGuid)
        {
            // The GUID is fixed at construction because it also serves as the event's key.
            EditorGuid = editorGuid;
        }

        /// <summary>
        /// Returns no summary for this event.
        /// </summary>
        [CanBeNull]
        protected override string GetEventSummary()
        {
            return null;
        }

        /// <summary>
        /// Keyed by editor, so events for the same editor share one key and can be matched to that
        /// editor. CharWidth and LineHeight arrive unscaled, so at the doubled zoom a 26-point char
        /// width and a 31-point line height must be halved, giving 13 and 15.5 real points.
        /// Viewport sizes are already scaled, while XOffset and YOffset are unscaled, so the two
        /// kinds of value must not be mixed without ScalingFactor; for example, an unscaled offset
        /// of 10 at a factor of 1.5 becomes 15 scaled points. TextCoordinates holds screen pixels,
        /// one entry per document line. InlayCoordinates carries earlier pixel measurements, so
        /// positions can be recalculated at a different resolution.
        /// </summary>
        public override object Key => EditorGuid;

        /// <summary>
        /// Identifies the drawing position for an inlay
        /// (used to calculate text positions at different resolutions)
        /// </summary>
        [Serializable]
        public class RiderInlayCoordinate
        {
            /// <summary>
            /// The line index for the coordinates (zero based) 
            /// </summary>
            public int Line { get; set; }

            /// <summary>
            /// The column index for the coordinates (zero based)
            /// </summary>
            public int Column { get; set; }

            /// <summary>
            /// The width of the inlay, in measured screen pixels
            /// </summary>
            public int Width { get; set; }
        }
    }
}
