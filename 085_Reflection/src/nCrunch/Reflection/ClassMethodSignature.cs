/*
 * Identifies a class, or a method within a class, by its namespace-qualified class name plus an
 * optional MethodSignature; a null signature marks a class-level identifier. Every factory method
 * goes through one private constructor, which cuts the class name at its first double underscore,
 * so each instance holds the cut form. Only the name and the signature are serialized, and they
 * are written and read in the same order. The short class name, namespace, hash code and Id are
 * worked out on first use and cached. Equality and hashing compare the full class name and the
 * signature, while Id is a separate 64-bit hash.
 */
namespace nCrunch.Reflection
{
    using System;
    using System.Collections.Generic;

    using nCrunch.Common;
    using nCrunch.Common.Serialization;

    [RequiresTypeForSerialization(typeof(MethodSignature))]
    public class ClassMethodSignature : ISelfSerializable
    {
        [CacheForSerialization]
        private string classNameWithNamespace;

        /// <summary>
        /// Filled together with namespaceName by ApplyClassNamespaceSplit; a non-null value means
        /// the split has already run, so it doubles as the cache flag.
        /// </summary>
        [NonSerialized]
        private string classNameWithoutNamespace;

        [NonSerialized]
        private string namespaceName;

        /// <summary>
        /// Cached by GetHashCode; the fields it depends on are set only by the constructor and
        /// Deserialize.
        /// </summary>
        [NonSerialized]
        private int? hashCode;

        [NonSerialized]
        private ulong? id;

        private MethodSignature methodSignature;

        /// <summary>
        /// The name is cut here, so equality, hashing, Id and serialization all see the cut form
        /// rather than the caller's string.
        /// </summary>
        private ClassMethodSignature(string classNameWithNamespace, MethodSignature methodSignature)
        {
            this.methodSignature = methodSignature;
            this.classNameWithNamespace = StripGenericType(classNameWithNamespace);
        }

        public void Deserialize(DeserializationContext context)
        {
            // Reads in the same order Serialize writes: class name first, then signature. The name
            // was already cut by the constructor before it was written, so it is not cut again.
            this.classNameWithNamespace = context.Serializer.DeserializeKnownType<string>(context, true, false);
            this.methodSignature = context.Serializer.DeserializeKnownType<MethodSignature>(context, false, false);
        }

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<string>(context, this.classNameWithNamespace, true, false);
            context.Serializer.SerializeKnownType<MethodSignature>(context, this.methodSignature, false, false);
        }

        public static ClassMethodSignature CreateForClass(string classNameWithNamespace)
        {
            return new ClassMethodSignature(classNameWithNamespace, null);
        }

        public static ClassMethodSignature CreateForMethod(
            string classNameWithNamespace, string memberName, string[] parameterTypeNames)
        {
            return new ClassMethodSignature(
                classNameWithNamespace, new MethodSignature(memberName, parameterTypeNames));
        }

        public static ClassMethodSignature CreateForMethod(
            string classNameWithNamespace, MethodSignature methodSignature)
        {
            return new ClassMethodSignature(classNameWithNamespace, methodSignature);
        }

        /// <summary>
        /// Example: "Ns.Foo__Bar" gives "Ns.Foo", because IndexOf finds "__" at 6 and Substring(0,
        /// 6) keeps the text before it.
        /// </summary>
        private string StripGenericType(string classNameWithNamespace)
        {
            var num = classNameWithNamespace.IndexOf("__");
            // A result of -1 (no "__") or 0 (name starts with "__") keeps the whole name, so the
            // result is never empty because of the cut.
            if (num <= 0)
            {
                return classNameWithNamespace;
            }

            return classNameWithNamespace.Substring(0, num);
        }

        /// <summary>
        /// Example: "A.B.C" has its last dot at 3, giving namespace "A.B" and class "C"; "C" alone
        /// gives a null namespace and class "C".
        /// </summary>
        private void ApplyClassNamespaceSplit()
        {
            if (this.classNameWithoutNamespace != null)
            {
                return;
            }
            var num = this.classNameWithNamespace.LastIndexOf('.');
            if (num < 0)
            {
                this.namespaceName = null;
                this.classNameWithoutNamespace = this.classNameWithNamespace;
                return;
            }
            this.namespaceName = this.classNameWithNamespace.Substring(0, num);
            // The length is the total minus the namespace and the dot, which is everything after
            // the last dot.
            this.classNameWithoutNamespace = this.classNameWithNamespace.Substring(num + 1, this.classNameWithNamespace.Length - this.namespaceName.Length - 1);
            // A name such as ".C" leaves an empty namespace, which is turned into null so callers
            // see one "no namespace" value.
            if (this.namespaceName.Length != 0)
            {
                return;
            }
            this.namespaceName = null;
        }

        /// <summary>
        /// With a null memberName only the class name is hashed, so a class-level identifier's Id
        /// depends on the class name alone. Otherwise the method's own id is folded in after the
        /// class name.
        /// </summary>
        public static ulong ComputeId(
            string classNameWithNamespace, string memberName, IEnumerable<string> parameterTypeNames)
        {
            var num = new FNV64();
            num.AddToHash(classNameWithNamespace);
            if (memberName != null)
            {
                num.AddToHash(MethodSignature.ComputeId(memberName, parameterTypeNames));
            }

            return num.Value;
        }

        public ulong Id
        {
            get
            {
                // Computed once and cached; the result depends only on the stored class name and
                // the signature's member name and parameter types.
                if (!this.id.HasValue)
                {
                    if (this.methodSignature == null)
                    {
                        this.id = new ulong?(ComputeId(this.classNameWithNamespace, null, null));
                    }
                    else
                    {
                        this.id = new ulong?(ComputeId(this.classNameWithNamespace, this.methodSignature.MemberName, this.methodSignature.ParameterTypeNames));
                    }
                }
                return this.id.Value;
            }
        }

        public bool IsClassIdentifier
        {
            get
            {
                return this.methodSignature == null;
            }
        }

        public string[] ParameterTypeNames
        {
            get
            {
                if (this.methodSignature == null)
                {
                    return null;
                }

                return this.methodSignature.ParameterTypeNames;
            }
        }

        public string ClassNameWithNamespace
        {
            get
            {
                return this.classNameWithNamespace;
            }
        }

        public string MethodName
        {
            get
            {
                if (this.methodSignature == null)
                {
                    return null;
                }

                return this.methodSignature.MemberName;
            }
        }

        public MethodSignature MethodSignature
        {
            get
            {
                return this.methodSignature;
            }
        }

        public string ClassNameWithoutNamespace
        {
            get
            {
                this.ApplyClassNamespaceSplit();
                return this.classNameWithoutNamespace;
            }
        }

        public string Namespace
        {
            get
            {
                this.ApplyClassNamespaceSplit();
                return this.namespaceName;
            }
        }

        public override bool Equals(object other)
        {
            if ((object)this == other)
            {
                return true;
            }
            // Any object that is not a ClassMethodSignature, including null, is unequal.
            if (!(other is ClassMethodSignature))
            {
                return false;
            }

            var classMethodSignature = (ClassMethodSignature)other;
            return this.StringAndMethodSignatureEquals(classMethodSignature.classNameWithNamespace, classMethodSignature.methodSignature);
        }

        public bool Equals(ClassMethodSignature other)
        {
            if (other == null)
            {
                return false;
            }

            return this.StringAndMethodSignatureEquals(other.classNameWithNamespace, other.methodSignature);
        }

        public override int GetHashCode()
        {
            if (!this.hashCode.HasValue)
            {
                // The class name hash is multiplied by 397 before the XOR, so it binds tighter
                // than ^. A class-level identifier XORs with 0 and keeps just the scaled name
                // hash.
                this.hashCode = new int?((ClassNameWithNamespace != null ? ClassNameWithNamespace.GetHashCode() : 0) * 397 ^ (this.methodSignature != null ? this.methodSignature.GetHashCode() : 0));
            }
            return this.hashCode.Value;
        }

        public static bool operator ==(ClassMethodSignature left, ClassMethodSignature right)
        {
            // Both sides are cast to object so that the null checks compare references and do not
            // call this operator again. The result is false when exactly one side is null.
            if (((object)left == null) != ((object)right == null))
            {
                return false;
            }

            if ((object)left == null)
            {
                return true;
            }

            return left.Equals(right);
        }

        public static bool operator !=(ClassMethodSignature left, ClassMethodSignature right)
        {
            return !(left == right);
        }

        private bool StringAndMethodSignatureEquals(string className, MethodSignature methodSig)
        {
            if (!string.Equals(this.classNameWithNamespace, className))
            {
                return false;
            }
            // A class-level identifier never equals a method identifier, even when the class names
            // match.
            if ((this.methodSignature == null) != (methodSig == null))
            {
                return false;
            }

            if (methodSig == null)
            {
                return true;
            }

            return this.methodSignature.Equals(methodSig);
        }

        public override string ToString()
        {
            // For a class-level identifier the null signature adds nothing, so the result ends
            // with a bare colon, as in "Ns.Foo:".
            return this.classNameWithNamespace + ":" + this.methodSignature;
        }
    }
}
