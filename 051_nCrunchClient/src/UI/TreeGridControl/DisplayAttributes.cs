/*
 * Defines the attributes that mark a row type's properties for the tree grid. All of them derive
 * from TreeGridAttribute. Those that also carry a relative column width and a sort order derive
 * from PrimaryTreeGridAttribute, while the empty ones only flag a property. Title, Format and the
 * two TypeFrom attributes store a string exactly as given.
 */
using System;

namespace nCrunch.Client.UI.TreeGridControl
{
    /// <summary>
    /// Derived attribute classes take on this usage, because AttributeUsageAttribute is itself
    /// inherited. Each may be placed only once on a property, and it is reported for overriding
    /// properties when looked up with inheritance.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property, AllowMultiple = false, Inherited = true )]
    public abstract class TreeGridAttribute : Attribute
    {
    }

    public abstract class PrimaryTreeGridAttribute : TreeGridAttribute
    {
        public PrimaryTreeGridAttribute( int relativeWidth, int sortOrder )
        {
            RelativeWidth = relativeWidth;
            SortOrder = sortOrder;
        }

        public int RelativeWidth { get; }
        public int SortOrder { get; }
    }

    public class DisplayAsStringAttribute : PrimaryTreeGridAttribute
    {
        /// <summary>
        /// The second argument is stored as the base SortOrder, under the name columnSlot here. A
        /// call with exactly two ints binds to the constructor below, which needs no optional
        /// arguments, so Format can only be set through this constructor with a third argument.
        /// </summary>
        public DisplayAsStringAttribute( int width, int columnSlot = 0, string format = null ) : base( width, columnSlot )
        {
            Format = format;
        }

        public DisplayAsStringAttribute( int relativeWidth, int sortOrder ) : base( relativeWidth, sortOrder )
        {
            Format = null;
        }

        public string Format { get; private set; }
    }

    public class DisplayAsRelativeTimeSpan : PrimaryTreeGridAttribute
    {
        public DisplayAsRelativeTimeSpan( int relativeWidth, int sortOrder ) : base( relativeWidth, sortOrder )
        {
        }
    }

    public class DisplayAsEditableAttribute : PrimaryTreeGridAttribute
    {
        public DisplayAsEditableAttribute( int relativeWidth, int sortOrder ) : base( relativeWidth, sortOrder )
        {
        }
    }

    public class DisplayAsPrimaryImageAttribute : TreeGridAttribute
    {
    }

    public class DisplayAsSecondaryImageAttribute : TreeGridAttribute
    {
    }

    public class UseForProgressDisplayAttribute : TreeGridAttribute
    {
    }

    public class DisplayAsChildNodesAttribute : TreeGridAttribute
    {
    }

    public class InvisibleByDefaultAttribute : TreeGridAttribute
    {
    }

    public class TitleAttribute : TreeGridAttribute
    {
        public TitleAttribute( string title )
        {
            Title = title;
        }

        public string Title { get; private set; }
    }

    public class UsedForFormattingAttribute : TreeGridAttribute
    {
    }

    public class DisplayAsCheckboxAttribute : PrimaryTreeGridAttribute
    {
        public DisplayAsCheckboxAttribute( int relativeWidth, int sortOrder ) : base( relativeWidth, sortOrder )
        {
        }
    }

    public class EditableUsingTypeFromAttribute : TreeGridAttribute
    {
        /// <summary>
        /// Stores the property name exactly as given; nothing here checks that such a property
        /// exists.
        /// </summary>
        public EditableUsingTypeFromAttribute( string propertySpecifyingEditType )
        {
            PropertySpecifyingEditType = propertySpecifyingEditType;
        }

        public string PropertySpecifyingEditType { get; private set; }
    }

    public class RenderedUsingTypeFromAttribute : TreeGridAttribute
    {
        public RenderedUsingTypeFromAttribute( string propertySpecifyingRenderType )
        {
            PropertySpecifyingRenderType = propertySpecifyingRenderType;
        }

        public string PropertySpecifyingRenderType { get; private set; }
    }
}
