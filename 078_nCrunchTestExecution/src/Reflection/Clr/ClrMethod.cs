/*
 * Wraps a live reflection MethodBase as a ReflectedMethod so test methods can be inspected and
 * run. Invocation returns the thrown exception instead of letting it propagate. For async methods,
 * it blocks on the returned Task through reflection and can unwrap an AggregateException that
 * holds a single exception. Attributes without inheritance are read through a ClrMember built over
 * the same MethodBase. Related types are wrapped through the owning assembly's GetWrappedType.
 * Several members that need method-body or metadata detail throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using nCrunch.Common;

namespace nCrunch.TestExecution.Reflection.Clr
{
    public class ClrMethod : ReflectedMethod
    {
        private readonly MethodBase _methodBase;
        /// <summary>
        /// Member wrapper over the same MethodBase, used only for attribute lookups without
        /// inheritance.
        /// </summary>
        private readonly ClrMember _member;

        public ClrMethod(ReflectedAssembly assembly, MethodBase methodBase) : base(assembly)
        {
            _methodBase = methodBase;
            _member = new ClrMember(assembly, methodBase);
        }

        /// <summary>
        /// Returns null on success, or the exception the method threw. An async method's failure
        /// comes back as its AggregateException, left wrapped.
        /// </summary>
        [DebuggerStepThrough]
        public override Exception Invoke(object instance, object[] parameters)
        {
            return invoke(instance, parameters, false);
        }

        /// <summary>
        /// Like Invoke, except for async failures. When the awaited task fails with an
        /// AggregateException holding exactly one inner exception, that inner exception is returned
        /// instead.
        /// </summary>
        [DebuggerStepThrough]
        public Exception InvokeWithUnwrappedTaskException(object instance, object[] parameters)
        {
            return invoke(instance, parameters, true);
        }

        /// <summary>
        /// Parameterless overload that passes an empty argument array.
        /// </summary>
        [DebuggerStepThrough]
        public Exception InvokeWithUnwrappedTaskException(object instance)
        {
            return invoke(instance, new object[0], true);
        }

        /// <summary>
        /// Core routine for all public invoke overloads. Every exception reaching the outer catch
        /// is reported as its InnerException when it has one, so a TargetInvocationException from
        /// reflection yields the method's own exception. The result is null only when the call and
        /// any wait complete without throwing.
        /// </summary>
        [DebuggerStepThrough]
        private Exception invoke(object instance, object[] parameters, bool unwrapTaskException)
        {
            try
            {
                // Async methods must return a Task or a subtype of it. The task is waited on
                // synchronously so that failures inside it surface in this call.
                if (IsASync)
                {
                    // A null return leaves nothing to wait on, so it is reported as a user error.
                    // The outer catch then returns that error.
                    var instanceTask = _methodBase.Invoke(instance, parameters) ?? throw new UserException("Expected a return type of 'System.Threading.Tasks.Task' on an async method, but result was null.");

                    var taskType = instanceTask.GetType();
                    // Walks the base-type chain comparing full names, so a Task<T> result is also
                    // accepted. Any other return type is reported as a user error in the same way.
                    if (getBaseTaskType(taskType) == null)
                        throw new UserException("Expected a return type of 'System.Threading.Tasks.Task' on an async method, but was '" + taskType.FullName + "'");

                    // Wait is looked up on the runtime task type and called through reflection. A
                    // faulted task makes Wait throw an AggregateException, which arrives wrapped
                    // in a TargetInvocationException.
                    var waitMethod = taskType.GetMethod("Wait", new Type[0]);

                    try
                    {
                        waitMethod.Invoke(instanceTask, new object[0]);
                    }
                    catch (TargetInvocationException ex)
                    {
                        var actualException = ex.InnerException;
                        // The type is matched by full name and InnerExceptions is read
                        // reflectively. With zero or several inner exceptions, the aggregate is
                        // not unwrapped.
                        if (unwrapTaskException && actualException != null && actualException.GetType().FullName == "System.AggregateException")
                        {
                            var aggregateException = (IList<Exception>) actualException.GetType().GetProperty("InnerExceptions").GetValue(actualException, null);
                            if (aggregateException.Count == 1)
                                return aggregateException[0];
                        }

                        // Rethrows to the outer catch, which returns the inner exception, the
                        // AggregateException itself.
                        throw;
                    }
                }
                else
                {
                    // For synchronous methods, reflection wraps any thrown exception in a
                    // TargetInvocationException, and the outer catch removes that wrapper.
                    _methodBase.Invoke(instance, parameters);
                }
            }
            catch (Exception ex)
            {
                // Removes one level of wrapping. An exception with no inner exception is returned
                // as it is.
                return ex.InnerException ?? ex;
            }

            return null;
        }

        /// <summary>
        /// True only when the last parameter carries ParamArrayAttribute, meaning it was declared
        /// with params. A method with no parameters gives null through the chain, so the comparison
        /// with true yields false.
        /// </summary>
        public bool HasParamArray => _methodBase.GetParameters()?.LastOrDefault()?.GetCustomAttributes(typeof(ParamArrayAttribute), false).Any() == true;

        /// <summary>
        /// Returns the Task type found in the base chain, or null once the chain runs out. For
        /// example, for Task&lt;int&gt; its base type Task is returned.
        /// </summary>
        private Type getBaseTaskType(Type taskType)
        {
            while (taskType != null && taskType.FullName != "System.Threading.Tasks.Task")
                taskType = ExecutionPlatform.GetBaseType(taskType);

            return taskType;
        }

        /// <summary>
        /// HasGeneratedName, IsOverridingMethod, HasBody, HasScope and Hash all throw
        /// NotSupportedException on this wrapper, so callers must not read them on a ClrMethod.
        /// </summary>
        public override bool HasGeneratedName => throw new NotSupportedException();

        public override ReflectedMethod AsMethod()
        {
            return this;
        }

        public override ReflectedField AsField()
        {
            return null;
        }

        /// <summary>
        /// Invokes the method with no arguments and returns its result. Unlike Invoke, exceptions
        /// propagate, wrapped in TargetInvocationException.
        /// </summary>
        public override object GetValue(object instance)
        {
            return _methodBase.Invoke(instance, new object[0]);
        }

        public override string Name => _methodBase.Name;

        public override ReflectedType DeclaringType => Assembly.GetWrappedType(_methodBase.DeclaringType);

        protected override IList<ReflectedAttribute> getAttributesWithoutInheritance()
        {
            return _member.GetAttributesWithoutInheritance();
        }

        public override IEnumerable<ReflectedType> ParameterTypes => _methodBase.GetParameters().Select(p => Assembly.GetWrappedType(p.ParameterType));

        public override bool IsGenericMethodDefinition => _methodBase.IsGenericMethodDefinition;

        public override bool IsConstructor => _methodBase.IsConstructor;

        public override bool IsOverridingMethod => throw new NotSupportedException();

        public override bool IsStatic => _methodBase.IsStatic;

        public override bool ImplementsAttributeWithInheritance(string attributeTypeName)
        {
            // Includes inherited attributes and matches by exact full type name, so a derived
            // attribute type with a different name does not match.
            return _methodBase.GetCustomAttributes(true).Any(a => a.GetType().FullName == attributeTypeName);
        }

        public override IList<T> GetValuesFromNamedAttribute<T>(string attributeTypeName, Func<ReflectedAttribute, IEnumerable<T>> getValueFunc, bool includeDeclaringType = true)
        {
            // Delegates to ClrMember's static helper, which can also take values from the
            // declaring type when includeDeclaringType is true.
            return ClrMember.GetValuesFromNamedClrAttribute(_methodBase, Assembly, attributeTypeName, getValueFunc, includeDeclaringType);
        }

        public override bool IsAbstract => _methodBase.IsAbstract;

        public override int ParameterCount => _methodBase.GetParameters().Length;

        public override IEnumerable<string> ParameterNames => _methodBase.GetParameters().Select(p => p.Name);

        public override bool HasBody => throw new NotSupportedException();

        public override bool HasScope => throw new NotSupportedException();

        public override bool IsPrivate => _methodBase.IsPrivate;

        public override bool IsPublic => _methodBase.IsPublic;

        public override ulong Hash => throw new NotSupportedException();

        public override ReflectedType ReturnType
        {
            get
            {
                // Constructors are ConstructorInfo rather than MethodInfo, so they report a null
                // return type.
                if (_methodBase is MethodInfo)
                    return Assembly.GetWrappedType(((MethodInfo) _methodBase).ReturnType);

                return null;
            }
        }

        public override IEnumerable<ReflectedType> GenericArguments => _methodBase.GetGenericArguments().Select(Assembly.GetWrappedType);

        public override object UnderlyingMethod => _methodBase;

        /// <summary>
        /// Requires the wrapped member to be a MethodInfo and each given type to wrap a System.Type
        /// as its UnderlyingType.
        /// </summary>
        public override ReflectedMethod MakeGenericMethod(IEnumerable<ReflectedType> genericTypeParameters)
        {
            var parametrisedMethod = ((MethodInfo) _methodBase).MakeGenericMethod(genericTypeParameters.Select(t => (Type)t.UnderlyingType).ToArray());
            return new ClrMethod(Assembly, parametrisedMethod);
        }

        /// <summary>
        /// Infers the generic arguments from argument types. Each parameter declared directly as a
        /// generic parameter takes the type of the matching argument. For example, M&lt;T&gt;(T a,
        /// T b, string c) with types [int, int, string] sets slot 0 to int. With [int, long,
        /// string], the second assignment conflicts and throws.
        /// </summary>
        public ReflectedMethod MakeGenericMethodSupportingParameters(Type[] parameterTypes)
        {
            var genericParameters = _methodBase.GetParameters();
            // The number of argument types must equal the number of parameters exactly.
            if (parameterTypes.Length != genericParameters.Length)
                throw new UserException("DataRow parameter mismatch (" + parameterTypes.Length + " should be " + genericParameters.Length + ")");

            // Slots are indexed by GenericParameterPosition. A slot left null, for a type
            // parameter that is not itself a parameter's type or is matched only by null
            // arguments, makes MakeGenericMethod throw.
            var genericArgumentTypes = new Type[_methodBase.GetGenericArguments().Length];

            for (var i = 0; i < genericParameters.Length; i++)
            {
                var genericParameter = genericParameters[i].ParameterType;
                // Null argument types carry no type information and are skipped, so a null data
                // value never causes a conflict.
                if (genericParameter.IsGenericParameter && parameterTypes[i] != null)
                {
                    if (genericArgumentTypes[genericParameter.GenericParameterPosition] != null
                        && genericArgumentTypes[genericParameter.GenericParameterPosition] != parameterTypes[i])
                        throw new InvalidOperationException("Found conflicting types for generic parameter " + genericParameter.GenericParameterPosition + ": " + (genericArgumentTypes[genericParameter.GenericParameterPosition])?.ToString() + " != " + (parameterTypes[i])?.ToString());

                    genericArgumentTypes[genericParameter.GenericParameterPosition] = parameterTypes[i];
                }
            }

            var parametrisedMethod = ((MethodInfo) _methodBase).MakeGenericMethod(genericArgumentTypes);
            return new ClrMethod(Assembly, parametrisedMethod);
        }

        /// <summary>
        /// The identifier combines an FNV-64 hash of the declaring assembly's full name with the
        /// method's metadata token. The token alone is unique only within its module.
        /// </summary>
        public override TransientClassMethodIdentifier GetTransientIdentifier()
        {
            var declaringModulePath = ExecutionPlatform.GetAssembly(_methodBase.DeclaringType).GetName().ToString();

            var hash = new FNV64(2166136261ul);
            hash.AddToHash(declaringModulePath);

            return new TransientClassMethodIdentifier(hash.Value, (uint) _methodBase.MetadataToken);
        }

        public override string ToString()
        {
            return _methodBase.ToString();
        }
    }
}
