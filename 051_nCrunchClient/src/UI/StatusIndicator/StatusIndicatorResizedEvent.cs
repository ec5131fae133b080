/*
 * Immutable shared event carrying the status indicator's new size in pixels; its summary reads as
 * width x height, such as 250x100.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.StatusIndicator
{
    public class StatusIndicatorResizedEvent : SharedEvent
    {
        private readonly int _width;
        private readonly int _height;

        public StatusIndicatorResizedEvent(int width, int height)
        {
            _height = height;
            _width = width;
        }

        public int Width
        {
            get { return _width; }
        }

        public int Height
        {
            get { return _height; }
        }

        protected override string GetEventSummary()
        {
            return $"{_width}x{_height}";
        }
    }
}
