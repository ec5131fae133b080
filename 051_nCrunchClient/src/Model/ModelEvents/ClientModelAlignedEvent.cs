/*
 * A routed event with no data, used to report that the client model is aligned.
 */
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.Model.ModelEvents
{
     public class ClientModelAlignedEvent : RoutedEvent
     {
         protected override string GetEventSummary()
         {
             return null;
         }
     }
}
