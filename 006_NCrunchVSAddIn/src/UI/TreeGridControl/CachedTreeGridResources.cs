/*
 * Loads the tree grid's minus and plus bitmaps from TreeGridResources on first access, then
 * returns the cached field on later calls.
 */
using System.Drawing;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    public static class CachedTreeGridResources
    {
        private static Bitmap _minus;
        private static Bitmap _plus;

        /// <summary>
        /// If TreeGridResources.minus yields null, the field stays null and the lookup is repeated
        /// on every call.
        /// </summary>
        public static Bitmap Minus
        {
            get
            {
                if (_minus == null)
                    _minus = TreeGridResources.minus;

                return _minus;
            }
        }

        public static Bitmap Plus
        {
            get
            {
                if (_plus == null)
                    _plus = TreeGridResources.plus;

                return _plus;
            }
        }
    }
}
