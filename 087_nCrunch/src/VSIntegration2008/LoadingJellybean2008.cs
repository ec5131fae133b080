/*
 * Gives the base LoadingJellybean a concrete indicator by overriding its three hooks: a 50 by 50
 * PictureBox showing the spinning_circle resource image, with white background and black
 * foreground colours.
 */
using System.Drawing;
using System.Windows.Forms;
using nCrunch.VSAddIn.UI;

namespace nCrunch.VSIntegration2008
{
    public class LoadingJellybean2008 : LoadingJellybean
    {
        protected override Control CreateJellyBean()
        {
            return new PictureBox { Image = Resources.spinning_circle, Width = 50, Height=50 };
        }

        protected override Color GetBackColor()
        {
            return Color.White;
        }

        protected override Color GetForeColor()
        {
            return Color.Black;
        }
    }
}
