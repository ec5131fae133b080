/*
 * Extends a member with invocation and signature details for methods. It identifies a method by
 * its name plus parameter type full names and detects async methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;

namespace nCrunch.TestExecution.Reflection
{
    public abstract class ReflectedMethod : ReflectedMember
    {
        public abstract Exception Invoke(object instance, object[] parameters);

        public Exception Invoke(object instance)
        {
            // A parameterless call passes an empty argument array rather than null.
            return Invoke(instance, new object[0]);
        }

        public Exception InvokeStatic(params object[] parameters)
        {
            // A null instance marks a static call.
            return Invoke(null, parameters);
        }

        public abstract bool HasGeneratedName { get; }
        public abstract IEnumerable<ReflectedType> ParameterTypes { get; }
        public abstract IEnumerable<string> ParameterNames { get; }
        public abstract bool IsGenericMethodDefinition { get; }
        public abstract bool IsConstructor { get; }
        public abstract bool IsOverridingMethod { get; }
        public abstract bool IsAbstract { get; }

        public abstract int ParameterCount { get; }
        public abstract bool HasBody { get; }
        public abstract bool HasScope { get; }
        public abstract bool IsPrivate { get; }
        public abstract bool IsPublic { get; }
        public abstract ulong Hash { get; }
        public abstract ReflectedType ReturnType { get; }

        public abstract IEnumerable<ReflectedType> GenericArguments { get; }

        public abstract object UnderlyingMethod { get; }

        public override MethodSignature GetMemberIdentifier()
        {
            // Including parameter type full names keeps overloads apart, so Run(int) and
            // Run(string) get different signatures.
            return new MethodSignature(Name, ParameterTypes.Select(p => p.FullName).ToArray());
        }

        public abstract ReflectedMethod MakeGenericMethod(IEnumerable<ReflectedType> genericTypeParameters);

        protected ReflectedMethod(ReflectedAssembly assembly) : base(assembly)
        {
        }

        public ulong GetClassMethodId(ReflectedType parentType)
        {
            // The id is computed from the given parent type rather than the declaring type, so the
            // same inherited method gets one id per fixture type.
            return ClassMethodSignature.ComputeId(parentType.FullName, MethodSignature.MemberName, MethodSignature.ParameterTypeNames);
        }

        public bool IsASync
        {
            get
            {
                // Task<T> derives from Task, so methods returning a generic task match as well.
                if (ReturnType.GetInheritance().Any(b => b.FullName ==  "System.Threading.Tasks.Task"))
                    return true;

                // The compiler gives async methods AsyncStateMachineAttribute, so this also
                // catches async methods that return void. Only the method's own attributes are
                // checked.
                return AttributesWithoutInheritance.Any(a => a.AttributeType.FullName == "System.Runtime.CompilerServices.AsyncStateMachineAttribute");
            }
        }
    }
}
