/*
 * Keeps a component's retained state for three minutes after it is stored and hands it out once,
 * since FetchRetainedState removes the entry it returns. Storing, the timed removal and the
 * disable handler all lock the same dictionary, so they may run on different threads.
 * registeredTime acts as a generation counter: disabling the system clears every entry and bumps
 * it, so removal timers armed before that do nothing.
 */
#region

using System;
using System.Collections.Generic;
using nCrunch.Client.EngineHosting;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Logging;
using nCrunch.Core.Events;

#endregion

namespace nCrunch.Client.Model
{
    public class RetainedComponentStateContainer
    {
        private readonly IDictionary<ComponentUniqueName, RetainedComponentState> retainedComponentStates =
            new Dictionary<ComponentUniqueName, RetainedComponentState>();

        private readonly ITimerFactory timerFactory;

        private int registeredTime;
        /// <summary>
        /// False until EngineEnabledEvent arrives, so states offered before then are dropped.
        /// </summary>
        private bool systemIsActive;

        public RetainedComponentStateContainer()
        {
            EventRouter.SubscribeTo<EngineEnabledEvent>((Action<EngineEnabledEvent>) (e => systemIsActive = true));
            EventRouter.SubscribeTo<SystemDisabledEvent>(
                (Action<SystemDisabledEvent>) (e =>
                {
                    this.systemIsActive = false;
                    lock (this.retainedComponentStates)
                    {
                        this.retainedComponentStates.Clear();
                        // Bumping the counter voids every timer already scheduled against the
                        // cleared entries.
                        this.registeredTime = this.registeredTime + 1;
                    }
                }));
            this.timerFactory = ServiceLocator.Get<ITimerFactory>();
        }

        public void StoreRetainedState(RetainedComponentState componentState)
        {
            if (
                !this.systemIsActive)
                return;
            lock (this.retainedComponentStates)
            {
                // A state already held for this name wins; the newer one is ignored and no second
                // timer is started.
                if (this.retainedComponentStates.ContainsKey(componentState.ComponentUniqueName))
                    return;
                ServiceLocator.Get<ILogger>()
                    .LogLine("Retaining component state for " + (object) componentState.ComponentUniqueName);
                this.retainedComponentStates[componentState.ComponentUniqueName] = componentState;
                // The generation is captured now so the timer can tell, three minutes later,
                // whether a disable has happened since.
                var registeredTime = this.registeredTime;
                this.timerFactory.InvokeTimedAction(new TimeSpan(0, 3, 0),
                    (Action) (() => this.RemoveRetainedComponentState(
                        componentState
                            .ComponentUniqueName, registeredTime)));
            }
        }

        private void RemoveRetainedComponentState(ComponentUniqueName componentUniqueName, int timeOfRegistration)
        {
            lock (this.retainedComponentStates)
            {
                if (
                    timeOfRegistration != this.registeredTime)
                    return;
                var obj = this.retainedComponentStates.TryGet(componentUniqueName);
                if (
                    obj == null)
                    return;
                this.retainedComponentStates.Remove(componentUniqueName);
                // Only an entry that expires is cleared; one taken by FetchRetainedState is
                // returned intact.
                obj.Clear();
            }
        }

        public RetainedComponentState FetchRetainedState(ComponentUniqueName componentUniqueName)
        {
            lock (this.retainedComponentStates)
            {
                var obj = this.retainedComponentStates.TryGet(componentUniqueName);
                if (
                    obj == null)
                    return null;
                // Removal makes each retained state fetchable once; a second fetch gets null.
                this.retainedComponentStates.Remove(componentUniqueName);
                return obj;
            }
        }
    }
}
