/*
 * Turns four embedded icon bitmaps into WPF BitmapSource images, once, when the class is first
 * used. Each bitmap is written to an in-memory PNG and decoded back as a frozen BitmapImage.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.VSAddIn.Shared.WpfUI.Rdi
{
    public static class RdiResources
    {
        /// <summary>
        /// Static initializers run in declaration order on first use; an exception in any
        /// conversion makes the whole type unusable.
        /// </summary>
        public static BitmapSource BlackX = ConvertBitmapToImageSource(NCrunchIcons.cross_shield);
        public static BitmapSource WhiteX = ConvertBitmapToImageSource(NCrunchIcons.shield);
        public static BitmapSource Error = ConvertBitmapToImageSource(NCrunchIcons.shield_error);
        public static BitmapSource Warning = ConvertBitmapToImageSource(NCrunchIcons.shield_warning);

        private static BitmapSource ConvertBitmapToImageSource(Bitmap source)
        {
            BitmapSource result;
            // Changes the passed bitmap itself before it is encoded.
            source.MakeTransparent();

            using (var memory = new MemoryStream())
            {
                source.Save(memory, ImageFormat.Png);
                // The stream must be rewound, or the decoder would start reading at its end.
                memory.Seek(0, SeekOrigin.Begin);

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream at once, which is needed because the
                // using block disposes the stream right after.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the image read-only, so it can be used from threads other than
                // the one that created it.
                bitmapImage.Freeze();

                result = bitmapImage;
            }

            return result;
        }
    }
}
