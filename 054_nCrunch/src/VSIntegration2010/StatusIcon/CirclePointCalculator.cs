/*
 * Computes points, relative to a circle's centre, for up to eight spinner marks spaced evenly
 * around it from a starting angle. Angles run clockwise from the top, with y growing downward.
 */
using System;
using System.Windows;

namespace nCrunch.VSIntegration2010.StatusIcon
{
	public static class CirclePointCalculator
	{
		static Point GetPointFromDegrees(double degrees, double diameter)
		{
			var radius = diameter / 2;

			// Sine and cosine use the angle within its quadrant, and the branches rotate the pair
			// into place: diameter 10 at 30 degrees gives (2.5, -4.33), and at 90 degrees gives
			// (5, 0).
			var degreesFromStartOfQuadrant = degrees % 90;
			var radians = degreesFromStartOfQuadrant * 0.017453292522222223;

			var triangleOpposite = Math.Sin(radians) * radius;
			var triangleAdjacent = Math.Cos(radians) * radius;

			if (degrees < 90)
				return new Point(triangleOpposite, triangleAdjacent * -1);
			if (degrees < 180)
				return new Point(triangleAdjacent, triangleOpposite);
			if (degrees < 270)
				return new Point(triangleOpposite * -1, triangleAdjacent);

			return new Point(triangleAdjacent * -1, triangleOpposite * -1);

		}

		public static Point[] GetSpinnerPoints(double primarySpinnerDegrees, double diameter, int spinnerCount)
		{
			// A count of 0 returns an empty array; 4 points starting from 45 degrees sit at 45,
			// 135, 225 and 315.
			spinnerCount = Math.Min(spinnerCount, 8);

			var points = new Point[spinnerCount];
			for (int i = 0; i < spinnerCount; i++)
			{
				var offset = GetDeegreesForSpinner(primarySpinnerDegrees, GetSpinnerOffsetAngle(i, spinnerCount));
				points[i] = GetPointFromDegrees(offset, diameter);
			}

			return points;
		}

		private static double GetDeegreesForSpinner(double primarySpinnerDegrees, double offsetFromPrimary)
		{

			return (primarySpinnerDegrees + offsetFromPrimary) % 360;
		}

		private static double GetSpinnerOffsetAngle(int spinnerIndex, int spinnerCount)
		{
			return (360.0 / spinnerCount) * spinnerIndex;
		}
	}
}
