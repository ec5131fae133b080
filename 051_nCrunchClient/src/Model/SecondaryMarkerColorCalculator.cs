/*
 * Tints a marker colour toward a configured poor-performance colour in proportion to execution
 * time. The sensitivity and target colour are read from ClientSettings when constructed and can be
 * replaced by Deserialize, which reads them in the same order Serialize writes them.
 */
using System;
using nCrunch.Client.Settings;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.Core.Settings;

namespace nCrunch.Client.Model
{
	public class SecondaryMarkerColorCalculator : ISelfSerializable
	{
		private uint _markerPerformanceDisplaySensitivity;
		private LightweightColor _markerColorPoorPerformance;

		public SecondaryMarkerColorCalculator()
		{
			ClientSettings settings = ServiceLocator.Get<ClientSettings>();
			_markerPerformanceDisplaySensitivity = settings.MarkerPerformanceDisplaySensitivity.Get();
			_markerColorPoorPerformance = settings.MarkerColorPoorPerformance.Get();
		}

		public void Serialize(SerializationContext context)
		{
			context.Writer.Write(_markerPerformanceDisplaySensitivity);
			context.Writer.Write(_markerColorPoorPerformance.ToArgb());
		}

		public void Deserialize(DeserializationContext context)
		{
			_markerPerformanceDisplaySensitivity = context.Reader.ReadUInt32();
			_markerColorPoorPerformance = new LightweightColor(context.Reader.ReadInt32());
		}

		/// <summary>
		/// Zero time returns the primary colour unchanged, including its alpha; any other time
		/// yields a fully opaque blend.
		/// </summary>
		public LightweightColor CalculateSecondaryMarkerColor(LightweightColor primaryColor, uint executionTimeInMs)
		{
			if (executionTimeInMs == 0)
				return primaryColor;

			return new LightweightColor(
				255,
				getColorValue(primaryColor.Red, _markerColorPoorPerformance.Red, executionTimeInMs, _markerPerformanceDisplaySensitivity),
				getColorValue(primaryColor.Green, _markerColorPoorPerformance.Green, executionTimeInMs, _markerPerformanceDisplaySensitivity),
				getColorValue(primaryColor.Blue, _markerColorPoorPerformance.Blue, executionTimeInMs, _markerPerformanceDisplaySensitivity));
		}

		private byte getColorValue(int primary, int secondary, uint executionTime, uint sensitivity)
		{
			// Linear blend capped at full strength: with sensitivity 1000 and 250 ms the ratio is
			// 0.25, so a channel moving from 0 to 200 becomes 50. A sensitivity of 0 divides to
			// infinity and caps at 1, giving the poor-performance colour. Convert.ToByte rounds
			// the double to the nearest integer.
			double perfomanceRatio = Math.Min(executionTime / (double)sensitivity, 1.0);
			return Convert.ToByte(primary + (secondary - primary) * perfomanceRatio);
		}
	}
}
