/*
 * Identifies either a whole class or one method within a class, by the class's full name and an
 * optional MethodSignature, for use as an equality key, a hash key and a 64-bit id. Every factory
 * method goes through the private constructor, which strips generic arguments from the class name
 * before storing it. Serialize writes only the class name and the signature. The namespace split,
 * hash code and id are computed lazily on first request and cached; they are not serialized, so
 * they are rebuilt after Deserialize.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution.Reflection
{
    [RequiresTypeForSerialization(typeof(MethodSignature))]
    public class ClassMethodSignature : ISelfSerializable
    {
        [CacheForSerialization]
        private string _classNameWithNamespace;

        [NonSerialized]
        private string _classNameWithoutNamespace;
        
        [NonSerialized]
        private string _namespace;

        [NonSerialized]
        private int? _hashCode;

        [NonSerialized]
        private ulong? _id;

        private MethodSignature _methodSignature;

        public void Deserialize(DeserializationContext context)
        {
            // Reads back in the same order Serialize writes, class name first and then signature;
            // changing the order on one side only would misread the stream.
            _classNameWithNamespace = context.Serializer.DeserializeKnownType<string>(context, true, false);
            _methodSignature = context.Serializer.DeserializeKnownType<MethodSignature>(context, false, false);
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<string>(context, _classNameWithNamespace, true, false);
            context.Serializer.SerializeKnownType<MethodSignature>(context, _methodSignature, false, false);
        }

        /// <summary>
        /// Leaves every field unset, so an instance made this way has no class name until
        /// Deserialize fills it in.
        /// </summary>
        private ClassMethodSignature()
        {
        }

        public static ClassMethodSignature CreateForClass(string classNameWithNamespace)
        {
            // A null signature marks the instance as a class identifier, which IsClassIdentifier
            // reports.
            return new ClassMethodSignature(classNameWithNamespace, null);
        }

        public static ClassMethodSignature CreateForMethod(string classNameWithNamespace, string memberName, string[] parameterTypeNames)
        {
            return new ClassMethodSignature(classNameWithNamespace, new MethodSignature(memberName, parameterTypeNames));
        }

        public static ClassMethodSignature CreateForMethod(string classNameWithNamespace, MethodSignature methodSignature)
        {
            return new ClassMethodSignature(classNameWithNamespace, methodSignature);
        }

        private ClassMethodSignature(string classNameWithNamespace, MethodSignature methodSignature)
        {
            _methodSignature = methodSignature;
            _classNameWithNamespace = getNonGenericClassName(classNameWithNamespace);
        }

        private string getNonGenericClassName(string className)
        {
            // Example: "N.Box`1[[System.Int32, mscorlib]]" gives "N.Box`1". An index of 0 (the
            // name starts with "[[") or -1 (not found) leaves the name unchanged, and a null name
            // throws here.
            int genericParameterStart = className.IndexOf("[[");
            if (genericParameterStart <= 0)
                return className;

            return className.Substring(0, genericParameterStart);
        }

        private void ensureDerivedFieldsExist()
        {
            // _classNameWithoutNamespace serves as the computed flag, because _namespace can
            // legitimately stay null after the split.
            if (_classNameWithoutNamespace != null)
                return;
         
            int lastPeriod = _classNameWithNamespace.LastIndexOf('.');
            if (lastPeriod < 0)
            {
                _namespace = null;
                _classNameWithoutNamespace = _classNameWithNamespace;
                return;
            }

            _namespace = _classNameWithNamespace.Substring(0, lastPeriod);
            // Example: "A.B.C" gives namespace "A.B" and class "C"; the length works out to
            // everything after the last period, and "C" alone takes the branch above with a null
            // namespace.
            _classNameWithoutNamespace = _classNameWithNamespace.Substring(lastPeriod + 1, _classNameWithNamespace.Length - _namespace.Length - 1);

            // Tidy up the empty namespace
            if (_namespace.Length == 0)
                _namespace = null;
        }

        public static ulong ComputeId(string classNameWithNamespace, string memberName, IEnumerable<string> parameterTypeNames)
        {
            // The class name is always hashed; for a method, the signature's own id is folded in
            // after it, so a method's id depends on both its class and its signature.
            var accumulator = new FNV64(2166136261ul);
            accumulator.AddToHash(classNameWithNamespace);
            if (memberName != null)
                accumulator.AddToHash(MethodSignature.ComputeId(memberName, parameterTypeNames));

            return accumulator.Value;
        }

        public ulong Id
        {
            get
            {
                // Computed on first read and cached; a class identifier hashes only its class
                // name.
                if (!_id.HasValue)
                {
                    if (_methodSignature == null)
                        _id = ComputeId(_classNameWithNamespace, null, null);
                    else
                        _id = ComputeId(_classNameWithNamespace, _methodSignature.MemberName, _methodSignature.ParameterTypeNames);
                }

                return _id.Value;
            }
        }

        public bool IsClassIdentifier => _methodSignature == null;

        public string[] ParameterTypeNames => _methodSignature?.ParameterTypeNames;

        public string ClassNameWithNamespace => _classNameWithNamespace;

        public string MethodName => _methodSignature?.MemberName;

        public MethodSignature MethodSignature => _methodSignature;

        public string ClassNameWithoutNamespace
        {
            get
            {
                ensureDerivedFieldsExist();
                return _classNameWithoutNamespace;
            }
        }

        public string Namespace
        {
            get
            {
                ensureDerivedFieldsExist();
                return _namespace;
            }
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is ClassMethodSignature))
                return false;

            var otherFSD = (ClassMethodSignature)other;
            // Compares the stored fields directly: the class names must match exactly, and the
            // signatures must be both null or equal.
            return isMatchFor(otherFSD._classNameWithNamespace, otherFSD._methodSignature);
        }

        public bool Equals(ClassMethodSignature other)
        {
            // `other != null` goes through the == operator below, which handles null without
            // recursing.
            return other != null
                   && isMatchFor(other._classNameWithNamespace, other._methodSignature);
        }

        public override int GetHashCode()
        {
            if (!_hashCode.HasValue)
                _hashCode = ((ClassNameWithNamespace != null ? ClassNameWithNamespace.GetHashCode() : 0) * 397) ^ (_methodSignature != null ? _methodSignature.GetHashCode() : 0);

            return _hashCode.Value;
        }

        public static bool operator ==(ClassMethodSignature left, ClassMethodSignature right)
        {
            // The casts to object compare references, so these null checks do not call back into
            // this operator. Exactly one null gives false, and two nulls give true.
            if (((object)left == null) != ((object)right == null))
                return false;

            if ((object)left == null)
                return true;

            return left.Equals(right);
        }

        public static bool operator !=(ClassMethodSignature left, ClassMethodSignature right)
        {
            return !(left == right);
        }

        private bool isMatchFor(string classNameWithNamespace, MethodSignature methodSignature)
        {
            // Look for class name
            if (!string.Equals(_classNameWithNamespace, classNameWithNamespace))
                return false;

            // If one class is a class identifier, and the other isn't, it cannot match
            if ((methodSignature == null) != (_methodSignature == null))
                return false;

            // If both are class signatures
            if (methodSignature == null)
                return true;

            // Both method signatures
            return _methodSignature.Equals(methodSignature);
        }

        public override string ToString()
        {
            // A class identifier prints with a trailing period, because the null signature
            // concatenates as an empty string.
            return _classNameWithNamespace + "." + _methodSignature;
        }
    }
}
