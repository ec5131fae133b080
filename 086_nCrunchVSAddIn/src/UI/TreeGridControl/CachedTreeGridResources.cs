/*
 * Loads the minus and plus expander bitmaps from embedded resources on first access and then
 * returns the same instances.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
	public static class CachedTreeGridResources
	{
		private static Bitmap minus;

		private static Bitmap plus;

		public static Bitmap Minus
		{
			get
			{
				if (minus == null)
				{
					minus = global::nCrunch.VSAddIn.EmbeddedResources.GetMinus();
				}
				return minus;
			}
		}

		public static Bitmap Plus
		{
			get
			{
				if (plus == null)
				{
					plus = global::nCrunch.VSAddIn.EmbeddedResources.GetPlus();
				}
				return plus;
			}
		}
	}
}
