/*
 * Publishes status icon specifications as StatusIconUpdatedEvent, except that one with fewer
 * spinner colours than the last submitted is held and retried after 500 ms.
 */
using System;
using nCrunch.Common;

namespace nCrunch.WpfUI.StatusIcon
{
    public class StatusIconUpdateEventBuffer
    {
        private ITimerFactory timerFactory;

        public StatusIconUpdateEventBuffer()
        {
            timerFactory = ServiceLocator.Get<ITimerFactory>();
        }

        /// <summary>
        /// Read and written both by direct callers and by timer callbacks.
        /// </summary>
        private volatile StatusIconSpecification bufferedSpecification;

        public void SubmitBufferedSpecification(StatusIconSpecification specification)
        {
            if (bufferedSpecification != null)
            {
                if (bufferedSpecification.SpinnerColors.Length > specification.SpinnerColors.Length)
                {
                    // Hold back the simpler specification and try again in a little bit
                    bufferedSpecification = specification;
                    timerFactory.InvokeTimedAction(new TimeSpan(0, 0, 0, 0, 500), () =>
                    {
                        // A newer submission replaces the held one, so this retry then does
                        // nothing; otherwise the held specification is compared with itself, is
                        // not longer, and gets published. For example, 2 spinners followed by 0:
                        // the 0 waits 500 ms.
                        if (ReferenceEquals(bufferedSpecification, specification))
                            SubmitBufferedSpecification(specification);
                    }, false);
                    return;
                }
            }

            bufferedSpecification = specification;

            EventRouter.Publish(new StatusIconUpdatedEvent(specification));
        }

    }
}
