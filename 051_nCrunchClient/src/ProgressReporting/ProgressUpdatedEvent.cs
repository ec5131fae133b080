/*
 * Immutable snapshot of a reporter's status: activity type and id, icon state, title and detail
 * text. A null DetailText marks the final event, which ProgressReporter publishes with every
 * payload field null. Key returns the activity id, so each update from one reporter carries the
 * same key.
 */
using System;
using nCrunch.Client.UI;
using nCrunch.Common.EventPiping;

namespace nCrunch.Client.ProgressReporting
{
    public class ProgressUpdatedEvent : SharedEvent
    {
        public ProgressUpdatedEvent(ProgressActivityType type, Guid progressActivityId, StatusIconState iconState, string titleText, string detailText)
        {
            Type = type;
            ProgressActivityId = progressActivityId;
            IconState = iconState;
            DetailText = detailText;
            TitleText = titleText;
        }

        public ProgressActivityType Type { get; private set; }
        public Guid ProgressActivityId { get; private set; }
        public StatusIconState IconState { get; private set; }
        public string DetailText { get; private set; }
        public string TitleText { get; private set; }

        public override bool IsExpressEvent
        {
            get { return true; }
        }

        public bool IsComplete
        {
            get { return DetailText == null; }
        }

        public override object Key
        {
            get
            {
                return ProgressActivityId;
            }
        }

        protected override string GetEventSummary()
        {
            // C# concatenation turns the null title and detail of a completion event into empty
            // text here.
            return ProgressActivityId + ": " + TitleText + ", " + DetailText;
        }
    }
}
