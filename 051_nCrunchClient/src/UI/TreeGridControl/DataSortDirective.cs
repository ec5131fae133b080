/*
 * Orders tree grid rows by one property of the row and one direction. The constructor checks the
 * property's type once and compiles a typed getter for int, uint, DateTime, TimeSpan or
 * RelativeTimeSpan straight away (string on first use). It then stores one of the compare methods
 * in comparisonFunc, so Compare only forwards to it. Descending variants read the two rows in
 * swapped order instead of negating the result. Any other property type falls back to reflection
 * in otherCompare. OrderByMany sorts a sequence by a list of directives through a
 * TreeGridRowComparer built from them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

namespace nCrunch.Client.UI.TreeGridControl
{
    [Serializable]
    public class DataSortDirective
    {
        /// <summary>
        /// Filled lazily by initialiseStringBackingField and stays null for non-string properties;
        /// it is only read through StringGetMethod.
        /// </summary>
        private Func<TreeGridRow, string> _stringGetMethod;

        /// <summary>
        /// Chosen once in the constructor and never changed afterwards; Compare does nothing but
        /// call it.
        /// </summary>
        private readonly Func<TreeGridRow,TreeGridRow,int> comparisonFunc;
        
        public DataSortDirective( PropertyInfo property, SortOrder sortOrder )
        {
            Property = property;
            SortOrder = sortOrder;

            // These flags must be set before the initialise calls below, which test them; at most
            // one of them can be true, since each compares against a different type.
            IsIntProperty = Property.PropertyType == typeof( int );
            IsStringProperty = Property.PropertyType == typeof( string );
            IsUintProperty = Property.PropertyType == typeof( uint );
            IsDateTimeProperty = Property.PropertyType == typeof( DateTime );
            IsTimeSpanProperty = Property.PropertyType == typeof( TimeSpan );
            IsRelativeTimeSpanProperty = Property.PropertyType == typeof( RelativeTimeSpan );

            // Each call compiles a getter only when its own flag is set, so at most one of them
            // does any work. The property needs a public getter, or GetGetMethod returns null and
            // reading its DeclaringType throws.
            initialiseIntBackingField();
            initialiseUintBackingField();
            initialiseDateTimeBackingField();
            initialiseTimeSpanBackingField();
            initialiseRelativeTimeSpanBackingField();

            // Anything not matched falls through to otherCompare, including SortOrder.None on an
            // int property; otherCompare then treats every order other than Ascending as
            // descending.
            if ( IsIntProperty && SortOrder == SortOrder.Ascending )
                comparisonFunc = compareInt;
            else if ( IsIntProperty && SortOrder == SortOrder.Descending )
                comparisonFunc = compareIntDescending;

            else if ( IsUintProperty && SortOrder == SortOrder.Ascending )
                comparisonFunc = compareUInt;
            else if ( IsUintProperty && SortOrder == SortOrder.Descending )
                comparisonFunc = compareUIntDescending;

            else if ( IsStringProperty && SortOrder == SortOrder.Ascending )
                comparisonFunc = compareString;
            else if ( IsStringProperty && SortOrder == SortOrder.Descending )
                comparisonFunc = compareStringDescending;

            else if ( IsTimeSpanProperty && SortOrder == SortOrder.Ascending )
                comparisonFunc = compareTimeSpan;
            else if ( IsTimeSpanProperty && SortOrder == SortOrder.Descending )
                comparisonFunc = compareTimeSpanDescending;

            else if ( IsRelativeTimeSpanProperty && SortOrder == SortOrder.Ascending )
                comparisonFunc = compareRelativeTimeSpan;
            else if ( IsRelativeTimeSpanProperty && SortOrder == SortOrder.Descending )
                comparisonFunc = compareRelativeTimeSpanDescending;

            else if ( IsDateTimeProperty && SortOrder == SortOrder.Ascending )
                comparisonFunc = compareDateTime;
            else if ( IsDateTimeProperty && SortOrder == SortOrder.Descending )
                comparisonFunc = compareDateTimeDescending;
            
            else
                comparisonFunc = otherCompare;
        }

        public Func<TreeGridRow, int> IntGetMethod { get; private set; }
        private void initialiseIntBackingField()
        {
            if ( IntGetMethod == null && IsIntProperty )
            {
                var method = Property.GetGetMethod();

                var parTreeGridRow = Expression.Parameter( typeof( TreeGridRow ), "obj" );
                // Builds obj => (int)((DeclaringType)obj).getter() and compiles it, so each read
                // is a delegate call rather than PropertyInfo.GetValue. The row is cast to the
                // getter's declaring type, and that cast throws at call time for a row of another
                // type. The other typed getters below are built the same way.
                Expression<Func<TreeGridRow, int>> lambdaExpression = Expression.Lambda<Func<TreeGridRow, int>>( Expression.Convert( Expression.Call( Expression.Convert( parTreeGridRow, method.DeclaringType ), method ), typeof( int ) ), parTreeGridRow );
                IntGetMethod = lambdaExpression.Compile();
            }
        }
        public bool IsIntProperty { get; }

        public Func<TreeGridRow, TimeSpan> TimeSpanGetMethod { get; private set; }
        private void initialiseTimeSpanBackingField()
        {
            if ( TimeSpanGetMethod == null && IsTimeSpanProperty )
            {
                var method = Property.GetGetMethod();

                var parTreeGridRow = Expression.Parameter(typeof(TreeGridRow), "obj");
                Expression<Func<TreeGridRow, TimeSpan>> lambdaExpression = Expression.Lambda<Func<TreeGridRow, TimeSpan>>(Expression.Convert(Expression.Call(Expression.Convert(parTreeGridRow, method.DeclaringType), method), typeof(TimeSpan)), parTreeGridRow);
                TimeSpanGetMethod = lambdaExpression.Compile();
            }
        }
        public bool IsTimeSpanProperty { get; }

        public Func<TreeGridRow, RelativeTimeSpan> RelativeTimeSpanGetMethod { get; private set; }
        private void initialiseRelativeTimeSpanBackingField()
        {
            if ( RelativeTimeSpanGetMethod == null && IsRelativeTimeSpanProperty )
            {
                var method = Property.GetGetMethod();

                var parTreeGridRow = Expression.Parameter(typeof(TreeGridRow), "obj");
                Expression<Func<TreeGridRow, RelativeTimeSpan>> lambdaExpression = Expression.Lambda<Func<TreeGridRow, RelativeTimeSpan>>(Expression.Convert(Expression.Call(Expression.Convert(parTreeGridRow, method.DeclaringType), method), typeof(RelativeTimeSpan)), parTreeGridRow);
                RelativeTimeSpanGetMethod = lambdaExpression.Compile();
            }
        }
        public bool IsRelativeTimeSpanProperty { get; }

        public Func<TreeGridRow, DateTime> DateTimeGetMethod { get; private set; }
        private void initialiseDateTimeBackingField()
        {
            if ( DateTimeGetMethod == null && IsDateTimeProperty )
            {
                var method = Property.GetGetMethod();

                var parTreeGridRow = Expression.Parameter(typeof(TreeGridRow), "obj");
                Expression<Func<TreeGridRow, DateTime>> lambdaExpression = Expression.Lambda<Func<TreeGridRow, DateTime>>(Expression.Convert(Expression.Call(Expression.Convert(parTreeGridRow, method.DeclaringType), method), typeof(DateTime)), parTreeGridRow);
                DateTimeGetMethod = lambdaExpression.Compile();
            }
        }
        public bool IsDateTimeProperty { get; }

        /// <summary>
        /// Unlike the other getters, this one is built on first read, so it stays null for
        /// non-string properties and is compiled once for string ones.
        /// </summary>
        public Func<TreeGridRow, string> StringGetMethod
        {
            get
            {
                initialiseStringBackingField();
                return _stringGetMethod;
            }
        }
        private void initialiseStringBackingField()
        {
            if ( _stringGetMethod == null && IsStringProperty )
            {
                var method = Property.GetGetMethod();

                var parTreeGridRow = Expression.Parameter( typeof( TreeGridRow ), "obj" );
                Expression<Func<TreeGridRow, string>> lambdaExpression = Expression.Lambda<Func<TreeGridRow, string>>( Expression.Convert( Expression.Call( Expression.Convert( parTreeGridRow, method.DeclaringType ), method ), typeof(string) ), parTreeGridRow );
                _stringGetMethod = lambdaExpression.Compile();
            }
        }
        public bool IsStringProperty { get; }

        public Func<TreeGridRow, uint> UintGetMethod { get; private set; }
        private void initialiseUintBackingField()
        {
            if ( UintGetMethod == null && IsUintProperty)
            {
                var method = Property.GetGetMethod();

                var parTreeGridRow = Expression.Parameter(typeof(TreeGridRow), "obj");
                Expression<Func<TreeGridRow, uint>> lambdaExpression = Expression.Lambda<Func<TreeGridRow, uint>>(Expression.Convert(Expression.Call(Expression.Convert(parTreeGridRow, method.DeclaringType), method), typeof(uint)), parTreeGridRow);
                UintGetMethod = lambdaExpression.Compile();
            }
        }
        public bool IsUintProperty { get; }

        public PropertyInfo Property { get; private set; }
        public SortOrder SortOrder { get; private set; }

        /// <summary>
        /// Two directives are equal when they hold the same PropertyInfo and the same direction;
        /// the compiled getters and flags take no part.
        /// </summary>
        public override bool Equals( object obj )
        {
            var other = obj as DataSortDirective;
            if (other == null)
                return false;

            return Property == other.Property && SortOrder == other.SortOrder;
        }

        /// <summary>
        /// The comparer is built from the whole list. OrderBy is stable and deferred, so rows that
        /// compare equal keep their input order, and the sort runs only when the result is
        /// enumerated.
        /// </summary>
        public static IOrderedEnumerable<TreeGridRow> OrderByMany( System.Collections.Generic.IEnumerable<TreeGridRow> items, System.Collections.Generic.IList<DataSortDirective> sortDirectives)
        {
            var comparer = new TreeGridRowComparer(sortDirectives);
            return items.OrderBy(x => x, comparer);
        }

        private int compareInt(TreeGridRow x, TreeGridRow y)
        {
            var xInt = IntGetMethod(x);
            var yInt = IntGetMethod(y);

            return xInt.CompareTo(yInt);
        }

        /// <summary>
        /// Reading y into xInt and x into yInt reverses the order: with x = 3 and y = 5 it returns
        /// 5.CompareTo(3) = 1, so x sorts after y.
        /// </summary>
        private int compareIntDescending(TreeGridRow x, TreeGridRow y)
        {
            var xInt = IntGetMethod(y);
            var yInt = IntGetMethod(x);

            return xInt.CompareTo(yInt);
        }

        private int compareUInt(TreeGridRow x, TreeGridRow y)
        {
            var xUint = UintGetMethod(x);
            var yUint = UintGetMethod(y);

            return xUint.CompareTo(yUint);
        }

        private int compareUIntDescending(TreeGridRow x, TreeGridRow y)
        {
            var xUint = UintGetMethod(y);
            var yUint = UintGetMethod(x);

            return xUint.CompareTo(yUint);
        }

        private int compareString(TreeGridRow x, TreeGridRow y)
        {
            var xString = StringGetMethod(x);
            var yString = StringGetMethod(y);

            // A null string sorts before any non-null one. If only yString is null,
            // string.CompareTo(null) returns a positive value, which keeps the same rule. Non-null
            // strings are compared using the current culture.
            if(xString == null && yString == null)
                return 0;

            if ( xString == null )
                return -1;

            return xString.CompareTo(yString);
        }

        /// <summary>
        /// The rows are swapped before the null checks, so here a null value ends up after the
        /// non-null ones, the mirror of the ascending case.
        /// </summary>
        private int compareStringDescending(TreeGridRow x, TreeGridRow y)
        {
            var xString = StringGetMethod(y);
            var yString = StringGetMethod(x);

            if (xString == null && yString == null)
                return 0;

            if ( xString == null )
                return -1;

            return xString.CompareTo(yString);
        }

        private int compareDateTime(TreeGridRow x, TreeGridRow y)
        {
            var xDateTime = DateTimeGetMethod(x);
            var yDateTime = DateTimeGetMethod(y);

            return xDateTime.CompareTo(yDateTime);
        }

        private int compareDateTimeDescending(TreeGridRow x, TreeGridRow y)
        {
            var xDateTime = DateTimeGetMethod(y);
            var yDateTime = DateTimeGetMethod(x);

            return xDateTime.CompareTo(yDateTime);
        }


        private int compareTimeSpan(TreeGridRow x, TreeGridRow y)
        {
            var xTimeSpan = TimeSpanGetMethod(x);
            var yTimeSpan = TimeSpanGetMethod(y);

            return xTimeSpan.CompareTo(yTimeSpan);
        }

        private int compareTimeSpanDescending(TreeGridRow x, TreeGridRow y)
        {
            var xTimeSpan = TimeSpanGetMethod(y);
            var yTimeSpan = TimeSpanGetMethod(x);

            return xTimeSpan.CompareTo(yTimeSpan);
        }

        private int compareRelativeTimeSpan(TreeGridRow x, TreeGridRow y)
        {
            var xRelativeTimeSpan = RelativeTimeSpanGetMethod(x);
            var yRelativeTimeSpan = RelativeTimeSpanGetMethod(y);

            // Same null rule as for strings; otherwise only CurrentDuration is compared, through
            // RelativeTimeSpan.CompareTo.
            if ( xRelativeTimeSpan == null && yRelativeTimeSpan == null )
                return 0;

            if ( xRelativeTimeSpan == null )
                return -1;

            return xRelativeTimeSpan.CompareTo(yRelativeTimeSpan);
        }

        private int compareRelativeTimeSpanDescending(TreeGridRow x, TreeGridRow y)
        {
            var xRelativeTimeSpan = RelativeTimeSpanGetMethod(y);
            var yRelativeTimeSpan = RelativeTimeSpanGetMethod(x);

            if ( xRelativeTimeSpan == null && yRelativeTimeSpan == null )
                return 0;

            if ( xRelativeTimeSpan == null )
                return -1;

            return xRelativeTimeSpan.CompareTo(yRelativeTimeSpan);
        }

        /// <summary>
        /// Returns a value below zero when x sorts before y under this directive's property and
        /// direction.
        /// </summary>
        public int Compare( TreeGridRow x, TreeGridRow y )
        {
            return comparisonFunc(x, y);
        }
        
        /// <summary>
        /// Reflection path for every other property type; each call reads both values through
        /// PropertyInfo.GetValue instead of a compiled getter.
        /// </summary>
        private int otherCompare(TreeGridRow x, TreeGridRow y)
        {
            int result;
            var property = Property;
            object xValue, yValue;
            if ( SortOrder == SortOrder.Ascending )
            {
                xValue = property.GetValue( x, null );
                yValue = property.GetValue( y, null );
            }
            else
            {
                xValue = property.GetValue( y, null );
                yValue = property.GetValue( x, null );
            }

            // A value that implements IComparable compares itself with the other value. Otherwise
            // the result is 0 only when both are the same reference or both are null, and -1 in
            // every other case.
            if ( xValue is System.IComparable )
                result = ((System.IComparable)xValue).CompareTo( yValue );
            else
                result = xValue == yValue ? 0 : -1;

            if ( result == 0 )
                return 0;
            return result;
        }
    }
}
