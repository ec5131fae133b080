/*
 * Identifies a class, or one member of a class, by namespace-qualified class name, member name,
 * return type and parameter type names, and round-trips through the serializer. Serialize and
 * Deserialize must handle the fields in the same order. Equality goes through IsMatchFor. It
 * compares class and member names exactly and parameter types by simplified generic name. The
 * return type takes no part in equality. The split into namespace and short class name is worked
 * out lazily and cached in fields that are not serialized.
 */
using System;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.Reflection
{
  [RequiresTypeForSerialization( typeof (string) )]
  [RequiresTypeForSerialization( typeof (string[]) )]
  public class ClassMemberIdentifier : ISelfSerializable
  {
    [CacheableString]
    private readonly string _classNameWithNamespace;

    [CacheableString]
    private readonly string _memberName;

    [CacheableString]
    private readonly string _returnTypeName;

    [CacheableString]
    private readonly string[] _parameterTypeNames;

    [NonSerialized]
    private string _classNameWithoutNamespace;
    [NonSerialized]
    private string _namespace;

    /// <param name="classNameWithNamespace">Class name including namespace</param>
    /// <param name="memberName">Method name, null if just the class</param>
    /// <param name="returnTypeName">Method return type, null for both constructors and classes</param>
    /// <param name="parameterTypeNames">Method parameter types, null for both constructors and classes</param>
    private ClassMemberIdentifier(string classNameWithNamespace, string memberName, string returnTypeName, string[] parameterTypeNames)
    {
      _parameterTypeNames = parameterTypeNames;
      _memberName = memberName;
      _returnTypeName = returnTypeName;
      // TrimClassName calls IndexOf on the name, so a null class name is not accepted here.
      _classNameWithNamespace = TrimClassName( classNameWithNamespace );
    }

    /// <summary>
    /// Reads fields in the order Serialize writes them: class name (non-nullable), member name,
    /// return type, then the parameter array (all nullable).
    /// </summary>
    public static ClassMemberIdentifier Deserialize( DeserializationContext context ) =>
      new ClassMemberIdentifier(
        context.Serializer.DeserializeCacheableString( context, false ), 
        context.Serializer.DeserializeCacheableString( context, true ), 
        context.Serializer.DeserializeCacheableString( context, true ),
        (string[]) context.Serializer.Deserialize( context, typeof (string[]), true ) );

    public void Serialize( SerializationContext context )
    {
      // This order must match Deserialize exactly, since fields are read back positionally.
      context.Serializer.SerializeCacheableString( context, _classNameWithNamespace, false );
      context.Serializer.SerializeCacheableString( context, _memberName, true );
      context.Serializer.SerializeCacheableString( context, _returnTypeName, true );
      context.Serializer.Serialize(context, _parameterTypeNames, typeof (string[]), true );
    }

    public static ClassMemberIdentifier CreateForClass(string classNameWithNamespace) => 
      new ClassMemberIdentifier(classNameWithNamespace, null, null, null);

    public static ClassMemberIdentifier CreateForMember(string classNameWithNamespace, string memberName, string returnTypeName, string[] parameterTypeNames) =>
      new ClassMemberIdentifier(classNameWithNamespace, memberName, returnTypeName, parameterTypeNames);

    /// <summary>
    /// Cuts the name at the first '&amp;' unless it is the first character, e.g. "A.B&amp;x" gives
    /// "A.B", while "&amp;x" is kept whole.
    /// </summary>
    private string TrimClassName( string className )
    {
      int index = className.IndexOf( '&' );
      return index > 0 ? className.Substring( 0, index ) : className;
    }

    public bool IsMatchFor( string classNameWithNamespace, string memberName, string[] parameterTypeNames )
    {
      // A null parameter list on either side skips every parameter check. Null therefore acts as a
      // wildcard against any list.
      if ((_parameterTypeNames != null) && (parameterTypeNames != null) && (_parameterTypeNames.Length != parameterTypeNames.Length))
        return false;
      // The static string.Equals treats two nulls as equal, so two class-level identifiers with no
      // member name match here.
      if (!string.Equals( _memberName, memberName ))
        return false;
      if (!string.Equals( _classNameWithNamespace, classNameWithNamespace ))
        return false;
      if ((_parameterTypeNames != null) && (parameterTypeNames != null))
      {
        // Indexing into both arrays stays in range because the length check above already returned
        // on a mismatch.
        for (int i = 0; i < _parameterTypeNames.Length; i++)
        {
          if (!TypeNamesMatch( _parameterTypeNames[i], parameterTypeNames[i] ))
            return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Two nulls match and one null never does. Otherwise both names are reduced to their
    /// simplified generic form before an ordinal comparison.
    /// </summary>
    private bool TypeNamesMatch( string first, string second )
    {
      if ((first == null) && (second == null))
        return true;
      if ((first == null) || (second == null))
        return false;
      first = SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName( first );
      second = SimplifiedGenericNameBuilder.BuildSimplifiedGenericNameFromTypeName( second );
      return first == second;
    }

    /// <summary>
    /// A non-null _classNameWithoutNamespace marks the split as done. After deserialization these
    /// fields start null and are recomputed on first use.
    /// </summary>
    private void EnsureNameParts()
    {
      if (_classNameWithoutNamespace != null)
        return;

      int index = _classNameWithNamespace.LastIndexOf( '.' );
      // With no dot, e.g. "C", the whole name is the class name and the namespace is null.
      if (index < 0)
      {
        _namespace = null;
        _classNameWithoutNamespace = _classNameWithNamespace;
      }
      else
      {
        _namespace = _classNameWithNamespace.Substring( 0, index );
        // The length is the total minus the namespace and the dot. For "A.B.C" this gives
        // namespace "A.B" and class "C".
        _classNameWithoutNamespace = _classNameWithNamespace.Substring( index + 1, _classNameWithNamespace.Length - _namespace.Length - 1 );
        // A leading dot, e.g. ".C", yields an empty namespace, which is stored as null.
        if (_namespace.Length == 0)
          _namespace = null;
      }
    }

    /// <summary>
    /// Return type name, null for both constructors and classes
    /// </summary>
    public string ReturnTypeName => _returnTypeName;

    /// <summary>
    /// Parameter type names, null for both constructors and classes
    /// </summary>
    public string[] ParameterTypeNames => _parameterTypeNames;

    /// <summary>
    /// Class name including namespace
    /// </summary>
    public string ClassNameWithNamespace => _classNameWithNamespace;

    /// <summary>
    /// Member name, null if just the class
    /// </summary>
    public string MemberName => _memberName;

    /// <summary>
    /// Class name excluding namespace
    /// </summary>
    public string ClassNameWithoutNamespace
    {
      get
      {
        EnsureNameParts();
        return _classNameWithoutNamespace;
      }
    }

    /// <summary>
    /// Just the namespace
    /// </summary>
    public string Namespace
    {
      get
      {
        EnsureNameParts();
        return _namespace;
      }
    }

    /// <summary>
    /// Delegates to IsMatchFor with the other identifier's fields, so the return type and the
    /// null-parameter wildcard behave as they do there.
    /// </summary>
    public override bool Equals( object other ) =>
      other is ClassMemberIdentifier && IsMatchFor( ((ClassMemberIdentifier) other)._classNameWithNamespace, ((ClassMemberIdentifier) other)._memberName, ((ClassMemberIdentifier) other)._parameterTypeNames );

    public bool Equals( ClassMemberIdentifier other ) => 
      !ReferenceEquals(other, null) && IsMatchFor(other._classNameWithNamespace, other._memberName, other._parameterTypeNames);

    /// <summary>
    /// The hash uses only fields that equality compares exactly. Parameter types are left out, so
    /// equal identifiers with null or differently spelled but matching parameter lists still share
    /// a hash.
    /// </summary>
    public override int GetHashCode()
    {
      EnsureNameParts();
      return ((_classNameWithNamespace != null ? _classNameWithNamespace.GetHashCode() : 0) * 397 
        ^ (_namespace != null ? _namespace.GetHashCode() : 0) * 397 
        ^ (_memberName != null ? _memberName.GetHashCode() : 0));
    }

    /// <summary>
    /// Two nulls are equal and a null left side equals only null. Otherwise the typed Equals
    /// decides.
    /// </summary>
    public static bool operator ==( ClassMemberIdentifier left, ClassMemberIdentifier right ) => 
      ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

    public static bool operator !=( ClassMemberIdentifier left, ClassMemberIdentifier right ) => 
      !(left == right);
  }
}
