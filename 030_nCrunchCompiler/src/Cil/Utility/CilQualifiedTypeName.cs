/*
 * Parses an assembly-qualified type name held as CilString into its parts without building .NET
 * strings. The type name ends at the first '[', or else at the first ',', or else at the end of
 * the string. The namespace runs up to the last '.' before that point, nested types are split on
 * '+', and the assembly name follows the type part. GetId combines hashes of the short name with
 * the enclosing types and the namespace. The enumerator types walk enclosing names from the
 * innermost outward and block boxing.
 */
using System.Collections.Generic;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil.Utility
{
   public struct CilQualifiedTypeName
   {
      private const byte _leftBracket = (byte)'[';
      private const byte _rightBracket = (byte)']';
      private const byte _comma = (byte)',';
      private const byte _period = (byte)'.';
      private const byte _plus = (byte)'+';

      private readonly CilString _qualifiedTypeName;

      #region Construction

      public CilQualifiedTypeName(CilString qualifiedTypeName)
      {
         _qualifiedTypeName = qualifiedTypeName;
      }

      #endregion

      public CilString ParseNamespace()
      {
         int typeNameEndIndex = getTypeNameEndIndex();
         // For "N.S.Outer+Inner, Asm" the type part ends at the comma at 15, and the last '.'
         // before it is at 3, so the namespace is "N.S". A name with no '.' has no namespace.
         int namespaceCloseIndex = _qualifiedTypeName.GetPreviousIndexOf(_period, (uint)(typeNameEndIndex - 1));

         if (namespaceCloseIndex < 0)
         {
            return CilString.Empty;
         }

         return _qualifiedTypeName.Substring(0, (uint)namespaceCloseIndex);
      }

      #region parseTypeNameWithEnclosures

      private CilString parseTypeNameWithEnclosures()
      {
         int typeNameEndIndex = getTypeNameEndIndex();
         int namespaceCloseIndex = _qualifiedTypeName.GetPreviousIndexOf(_period, (uint)(typeNameEndIndex - 1));
         // With the '.' at 3, the text runs from 4 for 11 bytes, giving "Outer+Inner".
         int typeNameStartIndex = namespaceCloseIndex < 0 ? 0 : namespaceCloseIndex + 1;

         return _qualifiedTypeName.Substring((uint)typeNameStartIndex, (uint)(typeNameEndIndex - typeNameStartIndex));
      }

      #endregion

      public CilString ParseShortTypeName()
      {
         CilString typeNameWithEnclosures = parseTypeNameWithEnclosures();
         // The last '+' in "Outer+Inner" is at 5, so the short name starts at 6 and is 5 bytes
         // long, giving "Inner". With no '+', the whole text is the short name.
         int enclosingTypeCloseIndex = typeNameWithEnclosures.GetPreviousIndexOf(_plus, typeNameWithEnclosures.LengthInBytes - 1);

         if (enclosingTypeCloseIndex < 0)
         {
            return typeNameWithEnclosures;
         }

         return typeNameWithEnclosures.Substring((uint)(enclosingTypeCloseIndex + 1), (uint)(typeNameWithEnclosures.LengthInBytes - enclosingTypeCloseIndex - 1));
      }

      public CilEnclosingTypeNameEnumerable ParseEnclosingTypeNames()
      {
         return new CilEnclosingTypeNameEnumerable(parseTypeNameWithEnclosures());
      }

      public CilString ParseAssemblyFullName()
      {
         // Searches for a ']' first so that commas inside generic arguments are not taken as the
         // assembly separator.
         int assemblyNameCloseIndex = _qualifiedTypeName.GetPreviousIndexOf(_rightBracket, _qualifiedTypeName.LengthInBytes - 1);

         if (assemblyNameCloseIndex >= 0)
         {
            // A trailing ']' means a generic name with no assembly part.
            if (assemblyNameCloseIndex == _qualifiedTypeName.LengthInBytes - 1)
            {
               return CilString.Empty;
            }
            // Skipping three bytes passes the ']', the comma and the following space, so the
            // assembly name must follow "], " exactly.
            return _qualifiedTypeName.Substring((uint)(assemblyNameCloseIndex + 3), (uint)(_qualifiedTypeName.LengthInBytes - assemblyNameCloseIndex - 3));
         }

         int typeNameEndIndex = getTypeNameEndIndex();

         if (typeNameEndIndex == _qualifiedTypeName.LengthInBytes)
         {
            return CilString.Empty;
         }

         // Skipping two bytes passes the ", " after the type name.
         return _qualifiedTypeName.Substring((uint)(typeNameEndIndex + 2), (uint)(_qualifiedTypeName.LengthInBytes - typeNameEndIndex - 2));
      }

      public CilString ParseAssemblyShortName()
      {
         CilString assemblyFullName = ParseAssemblyFullName();

         if (assemblyFullName.LengthInBytes == 0)
         {
            return assemblyFullName;
         }

         int assemblyNameCloseIndex = assemblyFullName.GetPreviousIndexOf(_comma, assemblyFullName.LengthInBytes - 1);
         assemblyNameCloseIndex = assemblyNameCloseIndex > 0 ? assemblyFullName.GetPreviousIndexOf(_comma, (uint)(assemblyNameCloseIndex - 1)) : -1;
         assemblyNameCloseIndex = assemblyNameCloseIndex > 0 ? assemblyFullName.GetPreviousIndexOf(_comma, (uint)(assemblyNameCloseIndex - 1)) : -1;

         if (assemblyNameCloseIndex < 0)
         {
            // With fewer than three commas, the name is cut at the first comma, or taken whole if
            // there is none.
            int firstCommaIndex = assemblyFullName.GetNextIndexOf(_comma, 0);
            return firstCommaIndex < 0 ? assemblyFullName : assemblyFullName.Substring(0, (uint)firstCommaIndex);
         }

         return assemblyFullName.Substring(0, (uint)assemblyNameCloseIndex);
      }

      private int getTypeNameEndIndex()
      {
         // A '[' is looked for first because the first comma may belong to the generic arguments.
         int genericTypeOpenIndex = _qualifiedTypeName.GetNextIndexOf(_leftBracket, 0);
         if (genericTypeOpenIndex < 0)
         {
            genericTypeOpenIndex = _qualifiedTypeName.GetNextIndexOf(_comma, 0);
         }
         if (genericTypeOpenIndex < 0)
         {
            genericTypeOpenIndex = (int)_qualifiedTypeName.LengthInBytes;
         }
         return genericTypeOpenIndex;
      }

      #region GetId

      public ulong GetId()
      {
         var hash = new FNV64(2166136261ul);
         ParseShortTypeName().Hash(ref hash);

         // If the name is nested, the namespace goes in through the enclosure chain; otherwise it
         // is added directly, so it counts once either way.
         var enclosingTypeHash = GetIdFromEnclosure(ParseEnclosingTypeNames().GetEnumerator());

         if (enclosingTypeHash != null)
         {
            hash.AddToHash(enclosingTypeHash.Value);
         }
         else
         {
            ParseNamespace().Hash(ref hash);
         }

         return hash.Value;
      }

      /// <summary>
      /// Each level hashes one enclosing name, adds the namespace at the outermost level, and folds
      /// in the hash from the next level out. For "N.S.Outer+Inner" the single level hashes "Outer"
      /// and then "N.S". The enumerator is passed by value, so each recursive call continues from a
      /// copy already moved forward.
      /// </summary>
      private ulong? GetIdFromEnclosure(CilEnclosingTypeNameEnumerator enclosureSequence)
      {
         if (enclosureSequence.MoveNext())
         {
            var hash = new FNV64(2166136261ul);
            enclosureSequence.Current.Hash(ref hash);

            if (enclosureSequence.IsLast())
            {
               ParseNamespace().Hash(ref hash);
            }

            var catHash = GetIdFromEnclosure(enclosureSequence);

            if (catHash != null)
            {
               hash.AddToHash(catHash.Value);
            }

            return hash.Value;
         }
         return null;
      }
      #endregion

      #region Overrides of ValueType

      public override string ToString()
      {
         return _qualifiedTypeName.ToString();
      }
      #endregion

   }

   /// <summary>
   /// Exposes the enclosing names through a struct enumerator that foreach can use directly. The
   /// interface forms below box it, so they call the boxing check.
   /// </summary>
   public struct CilEnclosingTypeNameEnumerable : IEnumerable<CilString>
   {
      private CilString _typeNameWithEnclosures;

      #region Construction

      public CilEnclosingTypeNameEnumerable(CilString typeNameWithEnclosures)
      {
         _typeNameWithEnclosures = typeNameWithEnclosures;
      }
      #endregion

      public CilEnclosingTypeNameEnumerator GetEnumerator()
      {
         return new CilEnclosingTypeNameEnumerator(_typeNameWithEnclosures);
      }

      #region IEnumerable<CilString> Members

      IEnumerator<CilString> IEnumerable<CilString>.GetEnumerator()
      {
         // Unless a debugger is attached this throws, so LINQ or any other use through
         // IEnumerable<CilString> fails.
         CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
         return GetEnumerator();
      }
      #endregion

      #region IEnumerable Members

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
         CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
         return GetEnumerator();
      }
      #endregion
   }

   public struct CilEnclosingTypeNameEnumerator : IEnumerator<CilString>
   {
      private const byte _plus = (byte)'+';
      private CilString _typeNameWithEnclosures;
      private int _enclosureStartIndex;
      private int _enclosureEndIndex;

      #region Construction

      public CilEnclosingTypeNameEnumerator(CilString typeNameWithEnclosures)
      {
         _typeNameWithEnclosures = typeNameWithEnclosures;
         // Starts with the last segment selected, which is the short name. The first MoveNext
         // steps past it, so the short name is never yielded.
         _enclosureEndIndex = (int)_typeNameWithEnclosures.LengthInBytes - 1;
         _enclosureStartIndex = _typeNameWithEnclosures.GetPreviousIndexOf(_plus, (uint)_enclosureEndIndex);
      }
      #endregion

      #region Implementation of IEnumerator<CilString>

      public CilString Current
      {
         get
         {
            // Takes the bytes between the '+' at _enclosureStartIndex, or from 0 when none is
            // left, and _enclosureEndIndex inclusive.
            return _typeNameWithEnclosures.Substring((uint)(_enclosureStartIndex + 1), (uint)(_enclosureEndIndex - _enclosureStartIndex));
         }
      }
      #endregion

      #region Implementation of IEnumerator

      object System.Collections.IEnumerator.Current
      {
         get
         {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return Current;
         }
      }
      #endregion

      public void Dispose()
      {
      }

      #region Implementation of IEnumerator

      public bool MoveNext()
      {
         // For "A+B+C" the indexes start at end 4 and start 3. The first call gives end 2 and
         // start 1, selecting "B". The next gives end 0 and start -1, selecting "A". After that
         // end is negative and the call returns false.
         _enclosureEndIndex = _enclosureStartIndex - 1;
         if (_enclosureEndIndex < 0)
         {
            return false;
         }
         _enclosureStartIndex = _typeNameWithEnclosures.GetPreviousIndexOf(_plus, (uint)(_enclosureStartIndex - 1));
         return true;
      }

      public void Reset()
      {
         // Reset is not supported, so a fresh enumerator is needed to walk the names again.
         throw new System.NotSupportedException();
      }
      #endregion

      public bool IsLast()
      {
         // A start of -1 means no '+' is left to the left, so the current name is the outermost
         // enclosing type.
         return _enclosureStartIndex <= 0;
      }
   }
}
