/*
 * Copies images out of a WinForms ImageList into an array sized to the list's image count when
 * they are first requested, and serves later requests from the array.
 */
using System.Drawing;
using System.Windows.Forms;

namespace nCrunch.VSAddIn.UI
{
    public class ImageListCache
    {
        private readonly ImageList _imageList;
        private readonly Image[] _cache;

        public ImageListCache(ImageList imageList)
        {
            _imageList = imageList;
            // The array length is fixed here, so images added to the list afterwards have no slot
            // and their indexes throw.
            _cache = new Image[_imageList.Images.Count];
        }

        public Image GetImage(int index)
        {
            var image = _cache[index];
            if (image == null)
                _cache[index] = image = _imageList.Images[index];
            return image;
        }
    }
}
