/*
 * Stores each ImageList image in an array slot on first request, so later calls return that same
 * instance; the array size is fixed at construction.
 */
using System.Drawing;
using System.Windows.Forms;
#nullable enable
namespace nCrunch.VSAddIn.UI
{
	public class ImageListCache
	{
		private ImageList _imageList;
		private Image[] _images;

		public ImageListCache(ImageList imageList)
		{
			_imageList = imageList;
			_images = new Bitmap[_imageList.Images.Count];
		}

		public Image GetImage(int index)
		{
			var image = _images[index];
			if (image == null)
				image = _images[index] = _imageList.Images[index];
			return image;
		}
	}
}
