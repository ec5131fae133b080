/*
 * Turns an angle and a diameter into spinner end points, as offsets from the circle's centre in
 * screen coordinates where Y grows downward. GetSpinnerPoints spaces up to ten angles evenly
 * around the circle, starting from the primary angle. It sends each one through getCirclePoint,
 * which works within a quadrant and then maps the result into place.
 */
using System;
using System.Windows;

namespace nCrunch.VSAddIn.WpfUI
{
    public static class CirclePointCalculator
    {
        private static Point getCirclePoint(double degrees, double diameter)
        {
            var spinnerRadius = diameter/2;
            // Only the angle within the current quadrant is converted to radians (factor π/180);
            // the quadrant itself is picked by the branches below.
            var spinnerSegmentRadians = (degrees%90) * 0.017453292522222223;
            var a = Math.Sin(spinnerSegmentRadians)*spinnerRadius;
            var b = Math.Cos(spinnerSegmentRadians)*spinnerRadius;

            // Zero degrees points straight up and angles grow clockwise: with diameter 20, 0 gives
            // (0,-10), 90 gives (10,0), 180 gives (0,10) and 270 gives (-10,0).
            if (degrees < 90) return new Point(a, b*-1);
            if (degrees < 180) return new Point(b, a);
            if (degrees < 270) return new Point(a*-1, b);
            return new Point(b*-1, a*-1);
        }

        public static Point[] GetSpinnerPoints(double primarySpinnerDegrees, double diameter, int spinnerCount)
        {
            // At most ten points are returned, and a count of zero yields an empty array.
            spinnerCount = Math.Min(spinnerCount, 10);
            var spinnerPoints = new Point[spinnerCount];
            for (var spinnerIndex = 0; spinnerIndex < spinnerCount; spinnerIndex++)
            {
                // Despite its name, this value holds degrees; with four spinners and a primary
                // angle of 30 it is 30, 120, 210 and 300.
                var spinnerRadians = rotateDegrees(primarySpinnerDegrees, getRotation(spinnerIndex, spinnerCount));
                spinnerPoints[spinnerIndex]= getCirclePoint(spinnerRadians, diameter);
            }
            return spinnerPoints;
        }

        private static double rotateDegrees(double degrees, double rotation)
        {
            return (degrees + rotation)%360;
        }

        private static double getRotation(int spinnerIndex, int spinnerCount)
        {
            return (360d/spinnerCount*spinnerIndex);
        }
    }
}
