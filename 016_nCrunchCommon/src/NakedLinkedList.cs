using System.Collections;
using System.Collections.Generic;

namespace nCrunch.Common {
   /// <summary>
   /// This class is a very simple singly linked list implementation.
   /// </summary>
   /// <typeparam name="ItemType">Type of the elements in the list.</typeparam>
   public class NakedLinkedList<ItemType> : IEnumerable<NakedLinkedList<ItemType>.Link> {
      /// <summary>
      /// head is the first link and last the tail; both are null when the list is empty, and
      /// Append, Insert and Remove keep them in step.
      /// </summary>
      private Link head;
      private Link last;

      /// <summary>
      /// Puts the items, in their order, at the front: the first goes before head and each next one
      /// after the previous. For list [x] and items a,b the result is a,b,x.
      /// </summary>
      private void AppendElements(IEnumerable<ItemType> items) {
         ItemType item = default(ItemType);
         Link l = null;
         foreach (var lItem in items) {
            item = lItem;
            l = Insert(l, item);
         }
      }

      /// <summary>
      /// Inserts after linkBeforeItem, or at the front when it is null, with no search, so the
      /// caller must pass a link of this list. When linkBeforeItem is the tail, the new link
      /// becomes the tail.
      /// </summary>
      public Link Insert(Link linkBeforeItem, ItemType itemToInsert) {
         var link = new Link { Item = itemToInsert };
         if (linkBeforeItem == last) //There are cases like this.head == null && linkBeforeItem == this.null
            last = link;
         //if you want to add in front of the first element
         if (linkBeforeItem == null) {
            link.NextLink = head;
            head = link;
            return link;
         }

         link.NextLink = linkBeforeItem.NextLink;
         linkBeforeItem.NextLink = link;
         return link;
      }

      public Link Append(ItemType itemToAppend) {
         var link = new Link { Item = itemToAppend };

         if (last == null)
            head = last = link;
         else {
            last.NextLink = link;
            last = link;
         }
         return link;
      }

      /// <summary>
      /// The caller supplies the predecessor because links only point forward; linkBeforeItem is
      /// not used when removing head. Removing the only link empties the list, and the removed link
      /// keeps its NextLink.
      /// </summary>
      public void Remove(Link linkBeforeItem, Link linkToRemove) {
         if (linkToRemove == last)
            last = linkToRemove == head ? null : linkBeforeItem;
         if (linkToRemove == head) {
            head = linkToRemove.NextLink;
            return;
         }
         linkBeforeItem.NextLink = linkToRemove.NextLink;
      }

      #region IEnumerable<Link> Members

      /// <summary>
      /// Enumerates Link objects rather than items, so callers get the links that Insert and Remove
      /// take.
      /// </summary>
      public IEnumerator<Link> GetEnumerator() {
         return new Enumerator(this);
      }

      #endregion

      #region IEnumerable Members

      IEnumerator IEnumerable.GetEnumerator() {
         return GetEnumerator();
      }

      #endregion

      #region Nested type: Enumerator

      /// <summary>
      /// Starts from a sentinel link whose NextLink is head, so the first MoveNext lands on head.
      /// Before that first call, Current is the sentinel with a default Item.
      /// </summary>
      private sealed class Enumerator : IEnumerator<Link>, IEnumerator {
         private readonly NakedLinkedList<ItemType> list;
         private Link current;

         public Enumerator(NakedLinkedList<ItemType> l) {
            list = l;
            current = new Link { NextLink = list.head };
         }

         #region IDisposable Members

         public void Dispose() {
         }

         #endregion

         #region IEnumerator<Link> Members

         /// <summary>
         /// The next link is read at each step, so links appended beyond the current one are still
         /// visited.
         /// </summary>
         public bool MoveNext() {
            if (current.NextLink == null)
               return false;
            current = current.NextLink;
            return true;
         }

         public void Reset() {
            current = new Link { NextLink = list.head };
         }

         public Link Current {
            get { return current; }
         }

         #endregion

         #region IEnumerator Members

         object IEnumerator.Current {
            get { return current; }
         }

         #endregion
      }

      #endregion

      #region Nested type: Link

      public class Link {
         public ItemType Item;
         public Link NextLink;
      }

      #endregion
   }
}
