/*
 * Supplies scale and DPI to the base bitmap converter. The values come lazily from the IUIScaling
 * service, fall back to 1 and 96, and are then cached. Only a UiScalingChangedEvent that really
 * changes the scale resets them.
 */
using nCrunch.Client.UI;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.VSAddIn
{
    public class ImageSourceBitmapConverter : NonScalingImageSourceBitmapConverter
    {
        private IUIScaling _scaling;
        private double _systemScale;
        private double _systemDpi;

        public ImageSourceBitmapConverter()
        {
            EventRouter.SubscribeTo<UiScalingChangedEvent>(e =>
            {
                if (e.IsScalingUnchanged())
                    return;
                RefreshScaling(e.NewScale);
            });
        }

        public ImageSourceBitmapConverter(IUIScaling scaling) : this()
        {
            _scaling = scaling;
        }

        /// <summary>
        /// Drops the cached render target so it is not reused at the old scale. Without a scaling
        /// service, DPI is derived from the scale: 1.5 gives 144.
        /// </summary>
        public void RefreshScaling(double eNewScale)
        {
            RenderTargetBitmap = null;
            _systemScale = eNewScale;
            if (Scaling == null)
            {
                _systemDpi = eNewScale * 96;
                return;
            }
            _systemDpi = Scaling.GetSystemDPI();
        }

        public IUIScaling Scaling
        {
            get
            {
                // While no service is registered, TryGet is retried on every read.
                if (_scaling == null)
                    _scaling = ServiceLocator.TryGet<IUIScaling>();
                return _scaling;
            }
        }


        public override double SystemScale
        {
            get
            {
                // Zero marks an unset value, so the first read queries the service; this applies
                // to SystemDpi too.
                if (_systemScale == 0)
                    _systemScale = Scaling?.GetSystemScale() ?? 1d;
                return _systemScale;
            }
        }
        public override double SystemDpi
        {
            get
            {
                if (_systemDpi == 0)
                    _systemDpi = Scaling?.GetSystemDPI() ?? 96;
                return _systemDpi;
            }
        }
    }
}
