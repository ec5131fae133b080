/*
 * Turns an angle and a diameter into x/y offsets from a circle's centre, in WPF coordinates where
 * y grows downward, and spreads several spinner angles evenly around the circle.
 */
using System;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI
{
    /// <summary>
    /// For converting angles to offsets within the bounds of a circle
    /// </summary>
    public static class CirclePointCalculator
    {
	    /// <summary>
	    /// Angle 0 maps to the top and angles run clockwise: the remainder within 90 degrees is
	    /// resolved into sine and cosine parts, and the quadrant picks their signs. Example: 45
	    /// degrees on diameter 20 gives radius 10 and about (7.07, -7.07), which is up and to the
	    /// right.
	    /// </summary>
	    private static Point getCirclePoint(double degrees, double diameter)
	    {
		    var radius = diameter/2;
		    var radians = (degrees%90 * (3.141592654/180)); 
		    var up = Math.Sin(radians) * radius;
		    var right = Math.Cos(radians) * radius;

            if (degrees < 90)
                return new Point(up, right * -1);
            if (degrees < 180)
		        return new Point(right, up);
            if (degrees < 270)
		        return new Point(up * -1, right);
		    
		    return new Point(right * -1, up * -1);
	    }

        /// <summary>
        /// At most 10 points are returned. Each index i is offset by 360/count degrees. Example:
        /// primary 30 with 4 spinners gives angles 30, 120, 210 and 300. A count of zero gives an
        /// empty array.
        /// </summary>
        public static Point[] GetSpinnerPoints(double primarySpinnerDegrees, double diameter, int spinnerCount)
        {
            const int maximumSpinnerCount = 10;
	        
            spinnerCount = Math.Min(spinnerCount, maximumSpinnerCount);
	        var result = new Point[spinnerCount];

	        for (var i = 0; i < spinnerCount; i++)
	        {
                var degrees = rotateDegrees(primarySpinnerDegrees, getRotation(i, spinnerCount));
		        result[i] = getCirclePoint(degrees, diameter);
	        }

	        return result;
        }

        private static double rotateDegrees(double degrees, double rotation)
        {
            // Wraps the sum into the 0 to 360 range, so 300 + 90 becomes 30, before the quadrant
            // checks in getCirclePoint.
            return (degrees + rotation) % 360;
        }

        private static double getRotation(int spinnerIndex, int spinnerCount)
        {
            return (360d / spinnerCount ) * spinnerIndex;
        }     
    }
}
