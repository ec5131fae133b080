/*
 * Loads bitmap resources once, in the static constructor, and exposes them as frozen WPF
 * BitmapSources. Each image goes through an in-memory PNG round trip to turn a WinForms Bitmap
 * into a WPF bitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace nCrunch.VSAddIn.WpfUI.Rdi
{
    public static class RdiResources
    {
        /// <summary>
        /// Public static fields that the static constructor fills before the class is first used;
        /// any code can reassign them.
        /// </summary>
        public static BitmapSource Pin;
        public static BitmapSource BlackX;
        public static BitmapSource WhiteX;
        public static BitmapSource Error;
        public static BitmapSource Warning;
        public static BitmapSource CopyToClipboardLight;
        public static BitmapSource CopyToClipboardDark;

        static RdiResources()
        {
            BlackX = convertBitmapFromWinformsToWpf(Resources.BlackX);
            WhiteX = convertBitmapFromWinformsToWpf(Resources.WhiteX);
            Error = convertBitmapFromWinformsToWpf(Resources.Error);
            Warning = convertBitmapFromWinformsToWpf(Resources.Warning);
            Pin = convertBitmapFromWinformsToWpf(Resources.Pin);
            CopyToClipboardLight = convertBitmapFromWinformsToWpf(Resources.CopyClipboardLight);
            CopyToClipboardDark = convertBitmapFromWinformsToWpf(Resources.CopyClipboardDark);
        }

        private static BitmapSource convertBitmapFromWinformsToWpf(Bitmap winformsBitmap)
        {
            // MakeTransparent with no argument uses the bitmap's default transparent color and
            // changes the given bitmap in place before it is saved.
            winformsBitmap.MakeTransparent();

            using (var stream = new MemoryStream())
            {
                winformsBitmap.Save(stream, ImageFormat.Png);

                // Rewinds so BitmapImage reads the PNG data from the start.
                stream.Seek(0, SeekOrigin.Begin);
            
                var wpfBitmap = new BitmapImage();
                wpfBitmap.BeginInit();
                wpfBitmap.StreamSource = stream;
                // OnLoad decodes the whole image during EndInit, so the bitmap stays valid after
                // the using block disposes the stream.
                wpfBitmap.CacheOption = BitmapCacheOption.OnLoad;
                wpfBitmap.EndInit();
                // Freezing makes the bitmap immutable so it can be shared, including across
                // threads.
                wpfBitmap.Freeze();

                return wpfBitmap;
            }
        }
    }
}
