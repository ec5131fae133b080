/*
 * Answers the static reflection framework's questions about assemblies, types, members, parameters
 * and attributes by reading CIL metadata objects rather than loaded runtime types. Each wrapper
 * the framework passes in carries a metadata object in its Handle. The policy casts that handle
 * back to the concrete CIL class, reads the requested data and builds new wrappers around related
 * metadata. Those wrappers refer back to this same policy, so later queries about them come back
 * here. Wrappers are created fresh on every call and nothing is cached. Several queries have no
 * metadata source here and return fixed answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gallio.Common.Reflection;
using Gallio.Common.Reflection.Impl;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.AssemblyIdentity;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.MappedSemantics;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using StaticTypeWrapper = Gallio.Common.Reflection.Impl.StaticTypeWrapper;

namespace nCrunch.Module.Gallio.Integration.ReflectionWrapper
{
    /// <summary>
    /// Reflection policy whose wrappers hold CIL metadata handles: CilAssembly for assemblies,
    /// CilTypeDefinition or CilTypeSignature for types, CilMethodDefinition, CilFieldDefinition,
    /// CilProperty and CilEvent for members, and WrappedParameter and WrappedGenericParam for
    /// parameters. Most overrides cast the handle to one of these without checking, so a wrapper
    /// built by another policy fails with InvalidCastException.
    /// </summary>
    public class CilReflectionPolicy : StaticReflectionPolicy
    {
        /// <summary>
        /// Identifier of the framework-version attribute, built once from its namespace and type
        /// name. GetAssemblyCustomAttributes compares each attribute's type id against it rather
        /// than resolving the attribute type.
        /// </summary>
        private static readonly ulong _targetFrameworkAttributeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.Versioning", "TargetFrameworkAttribute");

        private CilContext _context;

        public CilReflectionPolicy(CilContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Lazily yields the assembly's attributes in metadata order. An attribute is skipped when
        /// its type id equals the stored framework-version id, so it never reaches callers.
        /// Assembly-level attributes get no owning type wrapper.
        /// </summary>
        protected override IEnumerable<StaticAttributeWrapper> GetAssemblyCustomAttributes(StaticAssemblyWrapper assembly)
        {
            foreach (var attribute in ((CilAssembly)assembly.Handle).AssemblyCustomAttributes)
            {
                if (attribute.GetAttributeTypeId() != _targetFrameworkAttributeId)
                {
                    yield return new StaticAttributeWrapper(this, new CustomAttributeOnType(attribute, null));
                }
            }
        }

        /// <summary>
        /// Keeps only types whose own visibility flag is public or nested-public. A public type
        /// nested inside a non-public type is still included, because the enclosing type's
        /// visibility is not checked.
        /// </summary>
        protected override IList<StaticDeclaredTypeWrapper> GetAssemblyExportedTypes(StaticAssemblyWrapper assembly)
        {
            return GetAssemblyTypeDefinitions((CilAssembly)assembly.Handle).
                Where(t => t.IsPublic || t.IsNestedPublic).
                Select<CilTypeDefinition, StaticDeclaredTypeWrapper>(MakeDeclaredType).
                ToList();
        }

        /// <summary>
        /// Builds the raw type list shared by GetAssemblyTypes and GetAssemblyExportedTypes,
        /// keeping metadata order. Any type whose name begins with "&lt;" is dropped, which removes
        /// the metadata pseudo-type "&lt;Module&gt;" and other names of that form.
        /// </summary>
        private IList<CilTypeDefinition> GetAssemblyTypeDefinitions(CilAssembly assembly)
        {
            List<CilTypeDefinition> types = new List<CilTypeDefinition>();
            foreach (var type in assembly.Types)
            {
                if (!type.Name.StartsWith("<"))
                {
                    types.Add(type);
                }
            }

            return types;
        }

        protected override AssemblyName GetAssemblyName(StaticAssemblyWrapper assembly)
        {
            // The full name of the CIL assembly identity is parsed as a display name by the
            // AssemblyName constructor.
            return new AssemblyName(((CilAssembly)assembly.Handle).Name.FullName);
        }

        protected override string GetAssemblyPath(StaticAssemblyWrapper assembly)
        {
            return ((CilAssembly)assembly.Handle).FilePath.ToString();
        }

        /// <summary>
        /// Returns one AssemblyName for each reference whose string form parses. References that do
        /// not parse are dropped, so the list can be shorter than the metadata table.
        /// </summary>
        protected override IList<AssemblyName> GetAssemblyReferences(StaticAssemblyWrapper assembly)
        {
            var references = new List<AssemblyName>();
            foreach (var reference in ((CilAssembly)assembly.Handle).AssemblyReferences)
            {
                try
                {
                    // The AssemblyName constructor throws ArgumentException or FileLoadException
                    // on a malformed display name. Both are caught and the reference is skipped
                    // instead of failing the whole query.
                    references.Add(new AssemblyName(reference.ToString()));
                }
                catch (ArgumentException)
                {
                }
                catch (System.IO.FileLoadException)
                {
                }
            }

            return references;
        }

        protected override StaticDeclaredTypeWrapper GetAssemblyType(StaticAssemblyWrapper assembly, string typeName)
        {
            throw new NotImplementedException();
        }

        protected override IList<StaticDeclaredTypeWrapper> GetAssemblyTypes(StaticAssemblyWrapper assembly)
        {
            // Unlike the exported-types query, visibility is not filtered here. Every type that
            // passes the "<" name filter is returned.
            return GetAssemblyTypeDefinitions((CilAssembly)assembly.Handle).Select<CilTypeDefinition, StaticDeclaredTypeWrapper>(MakeDeclaredType).ToList();
        }

        /// <summary>
        /// Resolves the constructor method and the attribute class from the stored attribute. The
        /// attribute class becomes the constructor's declaring type wrapper, with its own
        /// enclosing-type chain.
        /// </summary>
        protected override StaticConstructorWrapper GetAttributeConstructor(StaticAttributeWrapper attribute)
        {
            var wrappedAttribute = (CustomAttributeOnType)attribute.Handle;
            return new StaticConstructorWrapper(this, wrappedAttribute.Attribute.ResolveConstructor(), MakeDeclaredType(wrappedAttribute.Attribute.ResolveAttributeType()));
        }

        /// <summary>
        /// Narrowing cast over MakeType, which always builds a StaticDeclaredTypeWrapper. It serves
        /// as the Select projection and as the converter for base types, interfaces and nested
        /// types.
        /// </summary>
        private StaticDeclaredTypeWrapper MakeDeclaredType(CilTypeDefinition type)
        {
            return (StaticDeclaredTypeWrapper)MakeType(type);
        }

        /// <summary>
        /// Recurses through enclosing types. A type nested two levels deep produces three wrappers,
        /// innermost first, each holding its parent. The empty substitution means generic
        /// parameters are left unbound.
        /// </summary>
        private StaticTypeWrapper MakeType(CilTypeDefinition type)
        {
            var enclosingType = type.EnclosingType;
            return new StaticDeclaredTypeWrapper(this, type, enclosingType.HasValue ? MakeDeclaredType(enclosingType.Value) : null, StaticTypeSubstitution.Empty);
        }

        /// <summary>
        /// Decodes the attribute blob with GetValue and returns the positional arguments in blob
        /// order. Each value's type is wrapped as a signature-only type with no declaring type.
        /// </summary>
        protected override ConstantValue[] GetAttributeConstructorArguments(StaticAttributeWrapper attribute)
        {
            var constantValues = new List<ConstantValue>();
            foreach (var argument in ((CustomAttributeOnType)attribute.Handle).Attribute.GetValue().ConstructorArguments)
            {
                constantValues.Add(new ConstantValue(MakeTypeSignature(argument.ArgumentType), argument.Value));
            }

            return constantValues.ToArray();
        }

        /// <summary>
        /// Returns only named arguments of field kind, keyed by the field wrapper found on the
        /// attribute class. Property-kind arguments are handled by GetAttributePropertyArguments,
        /// so each named argument appears in exactly one of the two results.
        /// </summary>
        protected override IEnumerable<KeyValuePair<StaticFieldWrapper, ConstantValue>> GetAttributeFieldArguments(StaticAttributeWrapper attribute)
        {
            var fieldArguments = new Dictionary<StaticFieldWrapper, ConstantValue>();
            var wrappedAttribute = (CustomAttributeOnType)attribute.Handle;
            var attributeType = MakeDeclaredType(wrappedAttribute.Attribute.ResolveAttributeType());

            foreach (var namedArgument in wrappedAttribute.Attribute.GetValue().NamedArguments)
            {
                if (namedArgument.Kind == CilAttributeNamedArgumentKind.Field)
                {
                    // The field is looked up on the attribute type resolved from the attribute,
                    // among public instance fields only.
                    fieldArguments.Add((StaticFieldWrapper)((StaticTypeWrapper)attributeType).GetField(namedArgument.Name.ToString(), BindingFlags.Public | BindingFlags.Instance), new ConstantValue(MakeTypeSignature(namedArgument.ArgumentType), namedArgument.Argument.Value));
                }
            }

            return fieldArguments;
        }

        protected override IEnumerable<KeyValuePair<StaticPropertyWrapper, ConstantValue>> GetAttributePropertyArguments(StaticAttributeWrapper attribute)
        {
            var propertyArguments = new Dictionary<StaticPropertyWrapper, ConstantValue>();
            var wrappedAttribute = (CustomAttributeOnType)attribute.Handle;

            // As in the field case, the lookup type is resolved from the attribute itself, so
            // this also works for attributes stored with no owning type.
            var attributeType = MakeDeclaredType(wrappedAttribute.Attribute.ResolveAttributeType());

            foreach (var namedArgument in wrappedAttribute.Attribute.GetValue().NamedArguments)
            {
                if (namedArgument.Kind == CilAttributeNamedArgumentKind.Property)
                {
                    // The name lookup is limited to public instance properties. The decoded
                    // argument type and value become the ConstantValue.
                    propertyArguments.Add((StaticPropertyWrapper)((StaticTypeWrapper)attributeType).GetProperty(namedArgument.Name.ToString(), BindingFlags.Public | BindingFlags.Instance), new ConstantValue(MakeTypeSignature(namedArgument.ArgumentType), namedArgument.Argument.Value));
                }
            }

            return propertyArguments;
        }

        /// <summary>
        /// Returns null when the event metadata has no add accessor. Otherwise the accessor keeps
        /// the event's declaring and reflected types, with an empty substitution.
        /// </summary>
        protected override StaticMethodWrapper GetEventAddMethod(StaticEventWrapper @event)
        {
            var wrappedEvent = (CilEvent)@event.Handle;
            var methodHandle = wrappedEvent.AddMethod;
            if (!methodHandle.HasValue)
            {
                return null;
            }

            return new StaticMethodWrapper(this, methodHandle.Value, @event.DeclaringType, @event.ReflectedType, StaticTypeSubstitution.Empty);
        }

        protected override EventAttributes GetEventAttributes(StaticEventWrapper @event)
        {
            throw new NotImplementedException();
        }

        protected override StaticTypeWrapper GetEventHandlerType(StaticEventWrapper @event)
        {
            throw new NotImplementedException();
        }

        protected override StaticMethodWrapper GetEventRaiseMethod(StaticEventWrapper @event)
        {
            // Raise accessors are not read from metadata, so every event reports none.
            return null;
        }

        /// <summary>
        /// Mirrors GetEventAddMethod for the remove accessor, including the null result when no
        /// accessor exists.
        /// </summary>
        protected override StaticMethodWrapper GetEventRemoveMethod(StaticEventWrapper @event)
        {
            var wrappedEvent = (CilEvent)@event.Handle;
            var methodHandle = wrappedEvent.RemoveMethod;
            if (!methodHandle.HasValue)
            {
                return null;
            }

            return new StaticMethodWrapper(this, methodHandle.Value, @event.DeclaringType, @event.ReflectedType, StaticTypeSubstitution.Empty);
        }

        protected override FieldAttributes GetFieldAttributes(StaticFieldWrapper field)
        {
            // The metadata flags are returned as they are, on the assumption that they share the
            // reflection enum's bit layout.
            return ((CilFieldDefinition)field.Handle).Flags;
        }

        protected override StaticTypeWrapper GetFieldType(StaticFieldWrapper field)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Serves both methods and constructors, since both are CilMethodDefinition handles.
        /// </summary>
        protected override MethodAttributes GetFunctionAttributes(StaticFunctionWrapper function)
        {
            return ((CilMethodDefinition)function.Handle).Flags;
        }

        /// <summary>
        /// Builds the reflection calling convention from the signature byte in two steps. First the
        /// HasThis and ExplicitThis bits are tested one at a time. Then the whole value is matched
        /// for the call kind.
        /// </summary>
        protected override CallingConventions GetFunctionCallingConvention(StaticFunctionWrapper function)
        {
            var method = (CilMethodDefinition)function.Handle;
            var callingConventions = (CallingConventions)0;
            ReflectorFlagsUtils.AddFlagIfTrue(ref callingConventions, CallingConventions.HasThis, (method.Signature.CallingConvention & CilCallingConvention.HasThis) != 0);
            ReflectorFlagsUtils.AddFlagIfTrue(ref callingConventions, CallingConventions.ExplicitThis, (method.Signature.CallingConvention & CilCallingConvention.ExplicitThis) != 0);

            // The switch compares the full convention value, including any HasThis bit. For
            // example, an instance method whose value is HasThis plus Default matches neither
            // case. It falls to the default branch and ends up as HasThis plus Standard.
            switch (method.Signature.CallingConvention)
            {
                // An exact ThisCall value adds no extra flag.
                case CilCallingConvention.ThisCall:
                    break;
                case CilCallingConvention.Vararg:
                    callingConventions |= CallingConventions.VarArgs;
                    break;
                default:
                    callingConventions |= CallingConventions.Standard; // Default to Standard for any remaining calling convention.
                    break;
            }

            return callingConventions;
        }

        /// <summary>
        /// Parameters come from the method signature in order, each wrapped with a zero-based
        /// position. The first parameter is 0 and the second is 1. GetParameterPosition and
        /// GetParameterName later read these back from the WrappedParameter.
        /// </summary>
        protected override IList<StaticParameterWrapper> GetFunctionParameters(StaticFunctionWrapper function)
        {
            var methodReflectionParameters = new List<StaticParameterWrapper>();
            var parameterIndex = 0;

            foreach (var methodParameterSignature in ((CilMethodDefinition)function.Handle).Signature.Parameters)
            {
                methodReflectionParameters.Add(new StaticParameterWrapper(this, new WrappedParameter(methodParameterSignature, parameterIndex++), function));
            }

            return methodReflectionParameters;
        }

        protected override GenericParameterAttributes GetGenericParameterAttributes(StaticGenericParameterWrapper genericParameter)
        {
            throw new NotImplementedException();
        }

        protected override IList<StaticTypeWrapper> GetGenericParameterConstraints(StaticGenericParameterWrapper genericParameter)
        {
            throw new NotImplementedException();
        }

        protected override int GetGenericParameterPosition(StaticGenericParameterWrapper genericParameter)
        {
            // Reads the zero-based index assigned when the parameter was wrapped in
            // GetMethodGenericParameters or GetTypeGenericParameters.
            return ((WrappedGenericParam)genericParameter.Handle).Position;
        }

        /// <summary>
        /// Chooses the attribute source by the handle's runtime type and yields lazily. Because
        /// this is an iterator, the exception for an unsupported handle is raised on the first
        /// MoveNext, not at the call. Generic parameters produce an empty sequence.
        /// </summary>
        protected override IEnumerable<StaticAttributeWrapper> GetMemberCustomAttributes(StaticMemberWrapper member)
        {
            var methodDefinition = member.Handle as CilMethodDefinition;
            if (methodDefinition != null)
            {
                foreach (var customAttribute in methodDefinition.CustomAttributes)
                {
                    yield return new StaticAttributeWrapper(this, new CustomAttributeOnType(customAttribute, null));
                }

                yield break;
            }

            var typeDefinition = member.Handle as CilTypeDefinition;
            if (typeDefinition != null)
            {
                foreach (var customAttribute in typeDefinition.CustomAttributes)
                {
                    // Only type definitions pass an owning type wrapper, built from the type
                    // itself. Methods, fields, properties and events pass null.
                    yield return new StaticAttributeWrapper(this, new CustomAttributeOnType(customAttribute, MakeDeclaredType(typeDefinition)));
                }

                yield break;
            }

            var fieldDefinition = member.Handle as CilFieldDefinition;
            if (fieldDefinition != null)
            {
                foreach (var customAttribute in fieldDefinition.CustomAttributes)
                {
                    yield return new StaticAttributeWrapper(this, new CustomAttributeOnType(customAttribute, null));
                }

                yield break;
            }

            var propertyDefinition = member.Handle as CilProperty;
            if (propertyDefinition != null)
            {
                foreach (var customAttribute in propertyDefinition.CustomAttributes)
                {
                    yield return new StaticAttributeWrapper(this, new CustomAttributeOnType(customAttribute, null));
                }

                yield break;
            }

            var eventDefinition = member.Handle as CilEvent;
            if (eventDefinition != null)
            {
                foreach (var customAttribute in eventDefinition.CustomAttributes)
                {
                    yield return new StaticAttributeWrapper(this, new CustomAttributeOnType(customAttribute, null));
                }

                yield break;
            }

            if (!(member.Handle is WrappedGenericParam))
            {
                throw new NotImplementedException(member.Handle.GetType().ToString());
            }
        }

        /// <summary>
        /// Checks the handle against each supported kind in turn. A handle of none of these kinds
        /// throws a plain Exception naming its full type.
        /// </summary>
        protected override string GetMemberName(StaticMemberWrapper member)
        {
            if (member.Handle is CilTypeDefinition)
            {
                var type = (CilTypeDefinition)member.Handle;
                // The name is cut at the backtick that metadata uses to carry generic arity, so
                // callers see the bare type name. The same cut is applied to every
                // non-generic-parameter kind below.
                return type.Name.ToString().GetAllTextBeforeSubstring("`");
            }

            if (member.Handle is CilMethodDefinition)
            {
                var type = (CilMethodDefinition)member.Handle;
                return type.Name.ToString().GetAllTextBeforeSubstring("`");
            }

            if (member.Handle is CilFieldDefinition)
            {
                var type = (CilFieldDefinition)member.Handle;
                return type.Name.ToString().GetAllTextBeforeSubstring("`");
            }

            if (member.Handle is CilTypeSignature)
            {
                var type = (CilTypeSignature)member.Handle;
                return type.Name.ToString().GetAllTextBeforeSubstring("`");
            }

            if (member.Handle is CilProperty)
            {
                var type = (CilProperty)member.Handle;
                return type.Name.ToString().GetAllTextBeforeSubstring("`");
            }

            if (member.Handle is CilEvent)
            {
                var type = (CilEvent)member.Handle;
                return type.Name.ToString().GetAllTextBeforeSubstring("`");
            }

            var genericParam = member.Handle as WrappedGenericParam;
            if (genericParam != null)
            {
                // Generic parameter names are returned whole, without the backtick cut.
                return genericParam.Param.Name.ToString();
            }

            throw new Exception("Unknown type: " + member.Handle.GetType().FullName);
        }

        protected override CodeLocation GetMemberSourceLocation(StaticMemberWrapper member)
        {
            // No debug symbols are read, so every member reports an unknown source location.
            return CodeLocation.Unknown;
        }

        /// <summary>
        /// Wraps each method generic parameter with a zero-based index in declaration order. The
        /// index is what GetGenericParameterPosition later returns.
        /// </summary>
        protected override IList<StaticGenericParameterWrapper> GetMethodGenericParameters(StaticMethodWrapper method)
        {
            var methodDefinition = (CilMethodDefinition)method.Handle;
            var list = new List<StaticGenericParameterWrapper>();
            var index = 0;

            foreach (var param in methodDefinition.GenericParameters)
            {
                list.Add(StaticGenericParameterWrapper.CreateGenericMethodParameter(this, new WrappedGenericParam(param, index++), method));
            }
            return list;
        }

        protected override StaticParameterWrapper GetMethodReturnParameter(StaticMethodWrapper method)
        {
            var methodHandle = method.Handle as CilMethodDefinition;
            if (methodHandle != null)
            {
                // The return type is wrapped as a parameter at position 0, the same position the
                // first ordinary parameter receives in GetFunctionParameters.
                return new StaticParameterWrapper(this, new WrappedParameter(methodHandle.Signature.ReturnType, 0), method);
            }

            throw new NotImplementedException(method.Handle.GetType().ToString());
        }

        protected override ParameterAttributes GetParameterAttributes(StaticParameterWrapper parameter)
        {
            // Parameter flags such as in, out or optional are not read, so every wrapped parameter
            // reports None.
            if (parameter.Handle is WrappedParameter)
            {
                return ParameterAttributes.None;
            }

            throw new NotImplementedException(parameter.Handle.GetType().ToString());
        }

        protected override IEnumerable<StaticAttributeWrapper> GetParameterCustomAttributes(StaticParameterWrapper parameter)
        {
            if (parameter.Handle is WrappedParameter)
            {
                // Parameter-level attributes are not read, so each wrapped parameter returns an
                // empty array.
                return new StaticAttributeWrapper[0];
            }

            throw new NotImplementedException(parameter.Handle.GetType().ToString());
        }

        protected override string GetParameterName(StaticParameterWrapper parameter)
        {
            var methodParameter = parameter.Handle as WrappedParameter;
            if (methodParameter != null)
            {
                return methodParameter.Signature.Name.ToString();
            }

            throw new NotImplementedException(parameter.Handle.GetType().ToString());
        }

        protected override int GetParameterPosition(StaticParameterWrapper parameter)
        {
            var methodParameter = parameter.Handle as WrappedParameter;
            if (methodParameter != null)
            {
                return methodParameter.Position;
            }

            throw new NotImplementedException(parameter.Handle.GetType().ToString());
        }

        protected override StaticTypeWrapper GetParameterType(StaticParameterWrapper parameter)
        {
            // This casts directly, so a handle of another kind fails with InvalidCastException.
            // The neighbouring parameter queries throw NotImplementedException in that case
            // instead.
            return MakeTypeSignature(((WrappedParameter)parameter.Handle).Signature);
        }

        /// <summary>
        /// Wraps a type signature with no enclosing type and an empty substitution. Parameter,
        /// property and attribute-argument types therefore carry no nesting or generic binding.
        /// </summary>
        private StaticTypeWrapper MakeTypeSignature(CilTypeSignature signature)
        {
            return new StaticDeclaredTypeWrapper(this, signature, null, StaticTypeSubstitution.Empty);
        }

        protected override PropertyAttributes GetPropertyAttributes(StaticPropertyWrapper property)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Shared by the property getter and setter queries. A missing accessor yields null. A
        /// present one keeps the property's declaring type, reflected type and substitution,
        /// whereas event accessors use an empty substitution.
        /// </summary>
        private StaticMethodWrapper WrapAccessor(CilMethodDefinition? accessorHandle, StaticMemberWrapper member)
        {
            if (!accessorHandle.HasValue)
            {
                return null;
            }

            return new StaticMethodWrapper(this, accessorHandle, member.DeclaringType, member.ReflectedType, member.Substitution);
        }

        protected override StaticMethodWrapper GetPropertyGetMethod(StaticPropertyWrapper property)
        {
            return WrapAccessor(((CilProperty)property.Handle).GetMethod, property);
        }

        protected override StaticMethodWrapper GetPropertySetMethod(StaticPropertyWrapper property)
        {
            return WrapAccessor(((CilProperty)property.Handle).SetMethod, property);
        }

        protected override StaticTypeWrapper GetPropertyType(StaticPropertyWrapper property)
        {
            var wrappedProperty = (CilProperty)property.Handle;
            // The property's type comes from its signature and is wrapped the same way as a
            // parameter type.
            return MakeTypeSignature(wrappedProperty.Signature.Type);
        }

        /// <summary>
        /// Signature-based types locate their assembly through GetDeclaringAssembly. Any other
        /// handle is treated as a type definition and uses its declaring assembly directly.
        /// </summary>
        protected override StaticAssemblyWrapper GetTypeAssembly(StaticDeclaredTypeWrapper type)
        {
            var signature = type.Handle as CilTypeSignature;
            if (signature != null)
            {
                return new StaticAssemblyWrapper(this, signature.GetDeclaringAssembly());
            }

            var definition = (CilTypeDefinition)type.Handle;
            return new StaticAssemblyWrapper(this, definition.DeclaringAssembly);
        }

        protected override TypeAttributes GetTypeAttributes(StaticDeclaredTypeWrapper type)
        {
            var normalType = type.Handle as CilTypeDefinition;
            if (normalType != null)
            {
                return normalType.Flags;
            }

            // Signature-based types have no flags to read and report NotPublic, the enum's zero
            // value. All other type attributes therefore read as clear.
            return TypeAttributes.NotPublic;
        }

        /// <summary>
        /// Signature-based types report no base type. Definitions resolve theirs, and null is
        /// returned when resolution yields nothing.
        /// </summary>
        protected override StaticDeclaredTypeWrapper GetTypeBaseType(StaticDeclaredTypeWrapper type)
        {
            if (type.Handle is CilTypeSignature)
            {
                return null;
            }

            var wrappedType = (CilTypeDefinition)type.Handle;
            var baseType = wrappedType.ResolveBaseType();
            if (baseType.HasValue)
            {
                return MakeDeclaredType(baseType.Value);
            }

            return null;
        }

        /// <summary>
        /// Only instance constructors are yielded. A static constructor is left out even though it
        /// is among the type's methods.
        /// </summary>
        protected override IEnumerable<StaticConstructorWrapper> GetTypeConstructors(StaticDeclaredTypeWrapper type)
        {
            var wrappedType = (CilTypeDefinition)type.Handle;

            foreach (var method in wrappedType.Methods)
            {
                if (method.IsInstanceConstructor)
                {
                    yield return new StaticConstructorWrapper(this, method, type);
                }
            }
        }

        /// <summary>
        /// Events, fields, methods and properties are yielded lazily in metadata order, each
        /// carrying the declaring type and the reflected type supplied by the caller.
        /// </summary>
        protected override IEnumerable<StaticEventWrapper> GetTypeEvents(StaticDeclaredTypeWrapper type, StaticDeclaredTypeWrapper reflectedType)
        {
            var wrappedType = (CilTypeDefinition)type.Handle;
            foreach (var @event in wrappedType.Events)
            {
                yield return new StaticEventWrapper(this, @event, type, reflectedType);
            }
        }

        protected override IEnumerable<StaticFieldWrapper> GetTypeFields(StaticDeclaredTypeWrapper type, StaticDeclaredTypeWrapper reflectedType)
        {
            var wrappedType = (CilTypeDefinition)type.Handle;
            foreach (var field in wrappedType.Fields)
            {
                yield return new StaticFieldWrapper(this, field, type, reflectedType);
            }
        }

        /// <summary>
        /// Signature-based types pass their generic signature types through unchanged as handles,
        /// with no WrappedGenericParam or index. Definitions wrap each generic parameter with a
        /// zero-based index in declaration order.
        /// </summary>
        protected override IList<StaticGenericParameterWrapper> GetTypeGenericParameters(StaticDeclaredTypeWrapper type)
        {
            var genericParams = new List<StaticGenericParameterWrapper>();
            var signature = type.Handle as CilTypeSignature;
            if (signature != null)
            {
                foreach (var generic in signature.GenericSignatureTypes)
                {
                    genericParams.Add(StaticGenericParameterWrapper.CreateGenericTypeParameter(this, generic, type));
                }

                return genericParams;
            }

            var index = 0;
            var definition = (CilTypeDefinition) type.Handle;
            foreach (var param in definition.GenericParameters)
            {
                genericParams.Add(StaticGenericParameterWrapper.CreateGenericTypeParameter(this, new WrappedGenericParam(param, index++), type));
            }

            return genericParams;
        }

        /// <summary>
        /// Each implemented interface index is resolved within the module of the type that declares
        /// it, then wrapped as a declared type.
        /// </summary>
        protected override IList<StaticDeclaredTypeWrapper> GetTypeInterfaces(StaticDeclaredTypeWrapper type)
        {
            var interfaces = new List<StaticDeclaredTypeWrapper>();
            var wrappedType = (CilTypeDefinition)type.Handle;
            foreach (CilTypeDefOrRefIndex @interface in wrappedType.ImplementedInterfaces)
            {
                interfaces.Add(MakeDeclaredType(@interface.TryResolveTypeDefinition(wrappedType.Module).Value));
            }

            return interfaces;
        }

        protected override IEnumerable<StaticMethodWrapper> GetTypeMethods(StaticDeclaredTypeWrapper type, StaticDeclaredTypeWrapper reflectedType)
        {
            var wrappedType = (CilTypeDefinition)type.Handle;
            foreach (var method in wrappedType.Methods)
            {
                // All methods are yielded, including constructors. They take the type's
                // substitution rather than an empty one.
                yield return new StaticMethodWrapper(this, method, type, reflectedType, type.Substitution);
            }
        }

        /// <summary>
        /// Reads the namespace from whichever handle kind the type carries, signature first and
        /// definition otherwise.
        /// </summary>
        protected override string GetTypeNamespace(StaticDeclaredTypeWrapper type)
        {
            var signature = type.Handle as CilTypeSignature;
            if (signature != null)
            {
                return signature.Namespace.ToString();
            }

            return ((CilTypeDefinition)type.Handle).Namespace.ToString();
        }

        /// <summary>
        /// Nested types are built through MakeDeclaredType, so each carries a rebuilt chain of
        /// enclosing wrappers.
        /// </summary>
        protected override IEnumerable<StaticTypeWrapper> GetTypeNestedTypes(StaticDeclaredTypeWrapper type)
        {
            var wrappedType = (CilTypeDefinition)type.Handle;
            foreach (var nested in wrappedType.NestedTypes)
            {
                yield return MakeDeclaredType(nested);
            }
        }

        protected override IEnumerable<StaticPropertyWrapper> GetTypeProperties(StaticDeclaredTypeWrapper type, StaticDeclaredTypeWrapper reflectedType)
        {
            var wrappedType = (CilTypeDefinition)type.Handle;
            foreach (var property in wrappedType.Properties)
            {
                yield return new StaticPropertyWrapper(this, property, type, reflectedType);
            }
        }

        protected override IAssemblyInfo LoadAssemblyFromImpl(string assemblyFile)
        {
            throw new NotImplementedException();
        }

        protected override IAssemblyInfo LoadAssemblyImpl(AssemblyName assemblyName)
        {
            throw new NotImplementedException();
        }
    }
}
