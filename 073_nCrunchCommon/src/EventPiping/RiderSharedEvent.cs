/*
 * Adds no members to SharedEvent, and only derived classes can construct it.
 */
namespace nCrunch.Common.EventPiping
{
    public abstract class RiderSharedEvent : SharedEvent
    {
        protected RiderSharedEvent()
        {
        }
    }
}
