/*
 * Minimal popup contract for supplying the image list it draws from and for closing it.
 */
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI.EnvironmentSpecific
{
    public interface ICoveragePopup
    {
        void SetImageListResource(ImageList imageList);
        void ClosePopup();
    }
}
