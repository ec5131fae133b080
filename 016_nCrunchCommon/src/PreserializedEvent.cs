/*
 * Event holding a raw byte payload, exposed read-only; its null summary makes ToString give just
 * "PreserializedEvent event".
 */
namespace nCrunch.Common {
   public class PreserializedEvent : SharedEvent {
      private byte[] eventData;

      public byte[] EventData {
         get { return eventData; }
      }

      private void SetEventData(byte[] eventData) {
         this.eventData = eventData;
      }

      protected override string GetEventSummary() {
         return null;
      }
   }
}
