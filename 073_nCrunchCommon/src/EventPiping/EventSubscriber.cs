/*
 * Holds one subscription's delegate, its EventSubscriptionThread and its buffer time. The internal
 * constructor sets all three, and none can change afterwards.
 */
using System;

namespace nCrunch.Common.EventPiping
{
    internal class EventSubscriber
    {
        internal EventSubscriber(Delegate subscriberDelegate, EventSubscriptionThread thread, int bufferTime)
        {
            Delegate = subscriberDelegate;
            Thread = thread;
            BufferTime = bufferTime;
        }

        public Delegate Delegate { get; private set; }

        public EventSubscriptionThread Thread { get; private set; }

        public int BufferTime { get; private set; }
    }
}
