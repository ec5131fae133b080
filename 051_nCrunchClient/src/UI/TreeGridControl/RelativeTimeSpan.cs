/*
 * Holds a current and an overall duration, both unsigned, for display as a fraction, and orders
 * instances by the current duration alone.
 */
using System;

namespace nCrunch.Client.UI.TreeGridControl
{
    [Serializable]
    public class RelativeTimeSpan : IComparable
    {
        public uint OverallDuration { get; }
        public uint CurrentDuration { get; }

        public RelativeTimeSpan(uint currentDuration, uint overallDuration)
        {
            OverallDuration = overallDuration;
            CurrentDuration = currentDuration;
        }

        public double Percentage
        {
            get
            {
                // For example, 30 of 120 gives 0.25; an overall duration of 0 gives 0 instead of
                // dividing by zero.
                if(OverallDuration != 0)
                    return CurrentDuration/(double)OverallDuration;
                return 0;
            }
        }


        public int CompareTo( object obj )
        {
            var other = obj as RelativeTimeSpan;
            if( other != null )
                return CurrentDuration.CompareTo(other.CurrentDuration);

            // Any other object goes to uint.CompareTo(object). That call treats null as smaller,
            // compares a boxed uint by value and throws ArgumentException for any other type.
            return CurrentDuration.CompareTo(obj);
        }

        public override string ToString() => CurrentDuration.ToString();
    }
}
