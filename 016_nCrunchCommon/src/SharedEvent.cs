/*
 * Router event carrying a republish flag, which is excluded from serialization, and an
 * EnteredIpcPipeAt number, which is not; callers set both.
 */
using System;

namespace nCrunch.Common.EventPiping {
   public abstract class SharedEvent : RoutedEvent {
      [NonSerialized]
      private bool isRepublished;

      private long enteredIpcPipeAt;

      public bool IsRepublished {
         get { return isRepublished; }
         set { isRepublished = value; }
      }

      public long EnteredIpcPipeAt {
         get { return enteredIpcPipeAt; }
         set { enteredIpcPipeAt = value; }
      }
   }
}
