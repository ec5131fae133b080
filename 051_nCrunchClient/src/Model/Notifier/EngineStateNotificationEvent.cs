/*
 * Carries a message and a display colour about engine state through the event piping; the static
 * colours are preset choices, and the event's summary is the message itself.
 */
using nCrunch.Common.EventPiping;
using nCrunch.Core;

namespace nCrunch.Client.Model.Notifier
{
	public class EngineStateNotificationEvent : SharedEvent
	{
		public static LightweightColor Default = LightweightColor.Colors.Green;
		public static LightweightColor Error = LightweightColor.Colors.Red;
		public static LightweightColor Action = LightweightColor.Colors.Blue;

		public EngineStateNotificationEvent(string message, LightweightColor color)
		{
			Message = message;
			Color = color;
		}
		
		public string Message { get; private set; }
		public LightweightColor Color { get; private set; }

		protected override string GetEventSummary() => Message;
	}
}
