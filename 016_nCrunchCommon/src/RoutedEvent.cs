/*
 * Base for router events: subclasses supply a summary used by ToString. They may override Key,
 * LogDispatchMessages and MergeDataFrom, whose defaults are null, true and doing nothing, and
 * CanBeBuffered starts as true.
 */
using System;

namespace nCrunch.Common.EventPiping {
   public abstract partial class RoutedEvent {
      /// <summary>
      /// NonSerialized leaves this flag out of serialized event data.
      /// </summary>
      [NonSerialized]
      private bool allowBuffering = true;

      protected RoutedEvent() {
      }

      protected abstract string GetEventSummary();

      /// <summary>
      /// An empty summary gives "TypeName event"; otherwise "TypeName event: summary".
      /// </summary>
      public override string ToString() {
         var summary = GetEventSummary();

         if (string.IsNullOrEmpty(summary))
            return string.Format("{0} event", GetType().Name);

         return string.Format("{0} event: {1}", GetType().Name, summary);
      }

      public virtual object Key {
         get { return null; }
      }

      public virtual bool LogDispatchMessages {
         get { return true; }
      }

      public bool CanBeBuffered {
         get { return allowBuffering; }
         set { allowBuffering = value; }
      }

      public virtual void MergeDataFrom(RoutedEvent lessRecentEvent) {
      }
   }
}
