/*
 * Computes spinner points on a circle centred at the origin. GetSpinnerPoints spaces up to ten
 * angles evenly around 360 degrees and rotates them all by a primary angle. Each angle is then
 * turned into an x/y offset, with zero pointing straight up (negative y) and angles growing
 * clockwise on screen.
 */
using System;
using System.Windows;

 namespace nCrunch.VSAddIn.WpfUI
{
    public static class CirclePointCalculator
    {
        /// <summary>
        /// The second argument is the diameter. The angle is reduced mod 90, and the quadrant
        /// branch swaps and negates sin and cos. For example, 135 degrees with diameter 10 gives x
        /// = y ≈ 3.54, returned as (3.54, 3.54), down and to the right.
        /// </summary>
        private static Point getCircumferenceCirclePoint(double degrees, double accuracy)
        {
            var radius = accuracy/2;
            var radians = degrees%90*0.017453292522222223;
            var x = Math.Sin(radians)*radius;
            var y = Math.Cos(radians)*radius;

            if (degrees < 90)
                return new Point(x, y*-1);
            if (degrees < 180)
                return new Point(y, x);
            if (degrees < 270)
                return new Point(x*-1, y);
            return new Point(y*-1, x*-1);
        }

        public static Point[] GetSpinnerPoints(double primarySpinnerDegrees, double diameter, int spinnerCount)
        {
            // Capped at ten points; a count of zero returns an empty array.
            spinnerCount = Math.Min(10, spinnerCount);
            var spinnerPoints = new Point[spinnerCount];
            for (int pointIndex = 0; pointIndex < spinnerCount; pointIndex++)
            {
                // For example, three points with primary 100 get offsets 0, 120 and 240, which
                // give angles 100, 220 and 340.
                var angle = getSpinnerAngle(primarySpinnerDegrees, getSpinnerAngle(pointIndex, spinnerCount));
                spinnerPoints[pointIndex] = getCircumferenceCirclePoint(angle, diameter);
            }
            return spinnerPoints;
        }

        private static double getSpinnerAngle(double startAngle, double frequencyDegrees)
        {
            return (startAngle + frequencyDegrees) % 360;
        }

        private static double getSpinnerAngle(int index, int divisions)
        {
            return 360d/divisions*index;
        }
    }
}
