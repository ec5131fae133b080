/*
 * Supplies the system scale and DPI to the base bitmap converter. It reads them lazily from an
 * IUIScaling service and refreshes them when a UI scaling change event arrives on the UI thread.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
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
            EventRouter.SubscribeTo<UiScalingChangedEvent>(
                e =>
                {
                    if (e.IsScalingUnchanged())
                        return;

                    RefreshScaling(e.NewScale);
                }, EventSubscriptionThread.Ui);
        }

        public ImageSourceBitmapConverter(IUIScaling scaling)
        :this()
        {
            _scaling = scaling;
        }

        public void RefreshScaling(double eNewScale)
        {
            // Clears RenderTargetBitmap together with the scale change.
            RenderTargetBitmap = null;
            _systemScale = eNewScale;

            // Without a scaling service the DPI is derived as 96 per unit of scale, so a scale of
            // 1.5 gives 144.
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
                if (_scaling == null)
                {
                    // Looked up lazily with TryGet, so while no service is registered the field
                    // stays null and the lookup is retried on each access.
                    _scaling = ServiceLocator.TryGet<IUIScaling>();
                }
                return _scaling;
            }
        }

        public override double SystemScale
        {
            get
            {
                // Zero marks the value as not yet known. It is then read from the service, or
                // falls back to 1.0 (96.0 for DPI) when there is none.
                if (_systemScale == 0)
                {
                    _systemScale = Scaling?.GetSystemScale() ?? 1.0;
                }

                return _systemScale;
            }
        }

        public override double SystemDpi
        {
            get
            {
                if (_systemDpi == 0)
                {
                    _systemDpi = Scaling?.GetSystemDPI() ?? 96.0;
                }
                return _systemDpi;
            }
        }
    }
}
