/*
 * Loads the plus and minus bitmaps from TreeGridResources on first access and returns the same
 * cached instance on every later access.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public static class CachedTreeGridResources
    {
        private static Bitmap _minus;
        public static Bitmap Minus => _minus ?? (_minus = TreeGridResources.minus);

        private static Bitmap _plus;
        public static Bitmap Plus => _plus ?? (_plus = TreeGridResources.plus);

    }
}
