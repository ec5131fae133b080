using System;

namespace nCrunch.VSAddIn.UI.TreeGridControl
{
    /// <summary>
    /// Defines how a property is displayed in the primary tree grid column.
    /// </summary>
    public abstract class PrimaryTreeGridAttribute : TreeGridAttribute
    {
        private Int32 relativeWidth;
        private Int32 sortOrder;

        /// <summary>
        /// The number of pixels this column should be extended, relative to other columns with this flag set.
        /// </summary>
        public Int32 RelativeWidth
        {
            get
            {
                return relativeWidth;
            }
        }

        private void SetRelativeWidth(Int32 value)
        {
            relativeWidth = value;
        }

        public Int32 SortOrder
        {
            get
            {
                return sortOrder;
            }
        }

        private void SetSortOrder(Int32 value)
        {
            sortOrder = value;
        }
    }
}
