/*
 * Value key pairing an event type with an optional key object; two keys are equal when the types
 * are the same and the key objects are both null or Equals each other.
 */
using System;
using nCrunch.Common.Annotations;

namespace nCrunch.Common {
   public class SubscriberKey {
      [NotNull] private readonly Type eventType;
      [CanBeNull] private readonly object key;

      public SubscriberKey(Type eventType, object key) {
         this.key = key;
         this.eventType = eventType;
      }

      public override bool Equals(object obj) {
         // The is test also accepts subclasses of SubscriberKey.
         if (!(obj is SubscriberKey))
            return false;

         return Equals((SubscriberKey)obj);
      }

      protected bool Equals(SubscriberKey other) {
         if (ReferenceEquals(null, other))
            return false;

         if (eventType != other.eventType)
            return false;

         if (key == null)
            return other.key == null;

         // The key type's own Equals decides, so keys with reference equality match only the same
         // instance.
         return key.Equals(other.key);
      }

      public override int GetHashCode() {
         unchecked {
            var result = eventType != null ? eventType.GetHashCode() : 0;
            // The 397 multiplier mixes the two hashes, and null parts contribute 0, which keeps
            // the hash consistent with Equals.
            result = (result * 397) ^ (key != null ? key.GetHashCode() : 0);
            return result;
         }
      }

      /// <summary>
      /// The static object.Equals treats two nulls as equal and one null as unequal, and otherwise
      /// calls the virtual Equals.
      /// </summary>
      public static bool operator ==(SubscriberKey left, SubscriberKey right) {
         return Equals(left, right);
      }

      public static bool operator !=(SubscriberKey left, SubscriberKey right) {
         return !Equals(left, right);
      }

      public override string ToString() {
         return eventType.Name + " : " + key.ToStringWithNullTolerance();
      }
   }
}
