/*
 * Publishes engine state summaries as EngineStateUpdatedEvent, delaying by 500 ms any summary with
 * fewer spinner colours than the previous one. The delayed summary is dropped if a newer summary
 * replaced it in the meantime.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.UI.EngineState
{
    public class EngineStateUpdatedEvent : SharedEvent
    {
        public EngineStateUpdatedEvent(EngineStateSummary stateSummary)
        {
            StateSummary = stateSummary;
        }

        public EngineStateSummary StateSummary { get; private set; }

        protected override string GetEventSummary()
        {
            return null;
        }
    }

    public class EngineStateUpdateEventBuffer
    {
        /// <summary>
        /// The timer callback reads this field to tell whether a newer summary was submitted after
        /// it was scheduled.
        /// </summary>
        private volatile EngineStateSummary _lastSpecification;
        private ITimerFactory _timerFactory;

        public EngineStateUpdateEventBuffer()
        {
            _timerFactory = ServiceLocator.Get<ITimerFactory>();
        }

        public void SubmitBufferedSpecification(EngineStateSummary specification, bool forceImmediateUpdate = false)
        {
            // Going from three spinner segments to one is held back; if another summary arrives
            // within 500 ms, the reference comparison in the callback fails and nothing is
            // published for the older one. A first submission, an equal or larger count, or a
            // forced update publishes at once.
            if (_lastSpecification != null && _lastSpecification.SpinnerColors.Length > specification.SpinnerColors.Length && !forceImmediateUpdate)
            {
                _lastSpecification = specification;

                _timerFactory.InvokeTimedAction(TimeSpan.FromMilliseconds(500), () =>
                {
                    if (_lastSpecification == specification)
                        EventRouter.Publish(new EngineStateUpdatedEvent(specification));
                });
            }
            else
            {
                _lastSpecification = specification;
                EventRouter.Publish(new EngineStateUpdatedEvent(specification));
            }
        }
    }
}
