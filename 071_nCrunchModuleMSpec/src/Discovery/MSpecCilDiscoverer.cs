/*
 * Finds MSpec specifications in a compiled assembly by reading its CIL metadata instead of loading
 * its types. For each type in the assembly, findSpecsForType accepts it as a context only if it
 * passes checkTypeCanBeContext. It then gathers `It` fields declared on the type, plus `It` fields
 * on each behaviour class named in the type's `BehavesLike` fields. The gathered specs land in one
 * shared list that is cleared at the start of every findSpecsForType call, so each batch must be
 * copied before the next call. Each spec becomes a FrameworkTest whose categories are the type's
 * tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.Module.MSpec.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Frameworks.MSpec;
using nCrunch.TestExecution.Reflection;
using ReflectionWrapper = nCrunch.Compiler.Cil.ReflectionWrapper;

namespace nCrunch.Module.MSpec.Discovery
{
    public class MSpecCilDiscoverer : ITestFrameworkDiscoverer
    {
        private CilAssembly _cilAssembly;
        private MSpecFrameworkTypeIds _frameworkTypeIds;
        /// <summary>
        /// Reused for every type: findSpecsForType clears it and returns this same instance rather
        /// than a copy.
        /// </summary>
        private IList<MSpecCilSpec> _discoveredSpecs = new List<MSpecCilSpec>();

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath,
            IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths,
            ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
        {
            // The cast throws InvalidCastException if the assembly is any other ReflectedAssembly
            // implementation.
            _cilAssembly = ((ReflectionWrapper.WrappedCilAssembly) assembly).UnderlyingAssembly;

            var result = new FrameworkTestSearchResult();
            var testNameFactory = new TestName.Factory(testComponentUniqueName);

            // Has to be set before any spec search, because checkFieldIsSpecification and
            // checkFieldIsBehavior read the references it holds.
            _frameworkTypeIds = new MSpecFrameworkTypeIds(_cilAssembly);

            foreach (var contextType in _cilAssembly.Types)
            {
                // ToArray copies the results now; the list behind them is cleared when the next
                // type is searched.
                var discoveredTestsForContextType = findSpecsForType(contextType).Select(t => createFrameworkTest(t, testNameFactory, contextType)).ToArray();
                discoveredTestsForContextType.Do(t => LoggingHelper.LogDetailedLine("Found MSpec test: " + t.TestName?.ToString()));
                result.FrameworkTests.AddRange(discoveredTestsForContextType);
            }

            return result;
        }

        private FrameworkTest createFrameworkTest(MSpecCilSpec discoveredSpec, TestName.Factory testNameFactory, CilTypeDefinition contextType)
        {
            var testName = discoveredSpec.GetTestName(testNameFactory);
            // When the spec field has no lambda method that can be traced, the member falls back
            // to TransientClassMethodIdentifier.Null.
            var result = new FrameworkTest
            {
                TestName = testName,
                FixtureIsAtomic = true,
                ClassMethod = discoveredSpec.GetMethodSignature(),
                ApplicableMember = new DiscoveredCilTestMember(discoveredSpec.ApplicableField, (discoveredSpec.ApplicableLambdaMethod.HasValue ? discoveredSpec.ApplicableLambdaMethod.Value.TransientIdentifier : TransientClassMethodIdentifier.Null), contextType),
                ShortDisplayName = MSpecNamingHelper.Format(testName.TestNameWithParameters),
                Categories = discoveredSpec.Tags,
            };
            return result;
        }

        /// <summary>
        /// The returned list is the shared field, so its contents are replaced on the next call. A
        /// type that fails checkTypeCanBeContext gets an empty list.
        /// </summary>
        public IList<MSpecCilSpec> findSpecsForType(CilTypeDefinition type)
        {
            _discoveredSpecs.Clear();

            if (checkTypeCanBeContext(type))
            {
                var tags = resolveTagsForType(type);
                locateSpecificationsInContext(type, type, tags);
            }

            return _discoveredSpecs;
        }

        /// <summary>
        /// Reads attributes including inherited ones, unlike the ignore and behaviours checks, so
        /// tags on a base class apply to derived contexts. Null arguments are skipped. An argument
        /// decoded as a string array is added element by element, and any other value through
        /// ToString. For example, arguments "fast" and {"db","slow"} give {"fast","db","slow"}.
        /// </summary>
        private string[] resolveTagsForType(CilTypeDefinition type)
        {
            var result = new List<string>(4);
            foreach (var attribute in type.CustomAttributesWithInheritance)
            {
                if (attribute.GetAttributeTypeId() == MSpecFrameworkTypeIds.TagsAttribute)
                {
                    foreach (var constructorArgument in attribute.GetValue().ConstructorArguments)
                    {
                        if (constructorArgument.Value == null)
                        {
                            continue;
                        }

                        var valueAsArray = constructorArgument.Value as string[];

                        if (valueAsArray != null)
                        {
                            result.AddRange(valueAsArray);
                        }
                        else
                        {
                            result.Add(constructorArgument.Value.ToString());
                        }
                    }
                }
            }
            return result.ToArray();
        }

        private void locateSpecificationsInContext(CilTypeDefinition contextType, CilTypeDefinition specificationType, string[] tags)
        {
            // At the only call site both type arguments are the same context type. Only fields
            // declared on that type are scanned here.
            var potentialContexts = specificationType.Fields;

            foreach (var field in potentialContexts)
            {
                if (!isApplicableField(field))
                {
                    continue;
                }

                if (checkFieldIsSpecification(field))
                {
                    // A null behaviour name marks a spec declared directly on the context rather
                    // than reached through a behaviour.
                    _discoveredSpecs.Add(new MSpecCilSpec(field, contextType, null, tags, field.GetTargetMethodForAssignedLambdaExpression()));
                }
                else if (checkFieldIsBehavior(field))
                {
                    // Each generic argument of the behaviour field's type is treated as a
                    // behaviour class. An argument that cannot be resolved to a definition is
                    // skipped.
                    foreach (var genericType in field.Signature.GenericSignatureTypes)
                    {
                        var genericTypeDefinition = genericType.TryResolveClosestTypeDefinition();
                        if (!genericTypeDefinition.HasValue)
                        {
                            continue;
                        }
                        // Each spec in the behaviour is still attributed to the context type, with
                        // the behaviour's simplified name attached.
                        locateSpecificationsInBehavior(contextType, genericTypeDefinition.Value, getSimplifiedTypeName(genericType, genericTypeDefinition), tags);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a readable name. For a generic instance it takes the name before the backtick and
        /// appends the arguments in angle brackets. Those arguments are rendered recursively with
        /// full names. Enclosing type names are then prefixed with "+". For example,
        /// `Outer.Checks`1` closed over `N.Foo` becomes "Outer+Checks&lt;N.Foo&gt;". Without a
        /// resolved definition, the signature's own ToString is used and no enclosing prefix is
        /// added.
        /// </summary>
        private string getSimplifiedTypeName(CilTypeSignature typeSpecification, CilTypeDefinition? typeDefinition, bool useFullName = false)
        {
            var result = new StringBuilder();

            var typeName = useFullName ? (typeDefinition.HasValue ? typeDefinition.Value.FullName.ToString() : typeSpecification.ToString()) : (typeDefinition.HasValue ? typeDefinition.Value.Name.ToString() : typeSpecification.ToString());
            if (typeSpecification.SignatureType == Compiler.Cil.CecilCode.ElementType.GenericInst)
            {
                result.Append(typeName.GetAllTextBeforeSubstring("`"));
                result.Append("<");

                var isFirstGenericArgument = true;

                foreach (var genericArgument in typeSpecification.GenericSignatureTypes)
                {
                    if (isFirstGenericArgument)
                    {
                        isFirstGenericArgument = false;
                    }
                    else
                    {
                        result.Append(",");
                    }
                    result.Append(getSimplifiedTypeName(genericArgument, genericArgument.TryResolveClosestTypeDefinition(), true));
                }

                result.Append(">");
            }
            else
            {
                result.Append(typeName);
            }

            // An unresolved definition cannot supply enclosing types, so the name is returned as
            // built.
            if (typeDefinition == null)
            {
                return result.ToString();
            }

            var containerType = typeDefinition.Value.EnclosingType;
            while (containerType.HasValue)
            {
                // Inserting at index 0 while walking outward puts the outermost type first, as in
                // "A+B+C".
                result.Insert(0, containerType.Value.Name + "+");
                containerType = containerType.Value.EnclosingType;
            }

            return result.ToString();
        }

        /// <summary>
        /// Only `It` fields are taken from a behaviour; behaviour fields inside a behaviour are not
        /// followed.
        /// </summary>
        private void locateSpecificationsInBehavior(CilTypeDefinition contextType, CilTypeDefinition behaviorType, string simplifiedBehaviorTypeName, string[] tags)
        {
            var potentialSpecifications = behaviorType.Fields;

            foreach (var field in potentialSpecifications)
            {
                if (!isApplicableField(field))
                {
                    continue;
                }

                if (checkFieldIsSpecification(field))
                {
                    _discoveredSpecs.Add(new MSpecCilSpec(field, contextType, simplifiedBehaviorTypeName, tags, field.GetTargetMethodForAssignedLambdaExpression()));
                }
            }
        }

        private bool isApplicableField(CilFieldDefinition field)
        {
            // Rejects static fields, fields whose names contain "<" (as compiler-generated backing
            // fields do), and fields carrying the ignore attribute.
            return !field.IsStatic && !field.Name.ToString().Contains("<") && !isIgnored(field);
        }

        /// <summary>
        /// A field may belong to a module other than the one being searched, as a behaviour type
        /// resolved elsewhere can. In that case the `It` reference is looked up in that module's
        /// TypeRef table, because the cached reference only applies to the searched module. If
        /// neither source yields a reference, the field is not a spec.
        /// </summary>
        private bool checkFieldIsSpecification(CilFieldDefinition field)
        {
            CilTypeDefOrRefIndex? itTypeReference = null;
            if (field.Module.IdentityHash != _cilAssembly.Module.IdentityHash)
            {
                var typeReftypeReference = field.Module.TypeRefTable.GetTypeReferenceById(MSpecFrameworkTypeIds.It);
                if (typeReftypeReference != null)
                {
                    itTypeReference = new CilTypeDefOrRefIndex(typeReftypeReference.Value.TableRowIndex, CilTypeDefOrRefIndexType.TypeReference);
                }
            }
            else
            {
                itTypeReference = _frameworkTypeIds.ItReference;
            }

            if (itTypeReference == null)
            {
                return false;
            }

            return field.Signature.IsOfType(itTypeReference.Value);
        }

        private bool checkFieldIsBehavior(CilFieldDefinition field)
        {
            // A null reference means the module has no reference to this type, so no field can be
            // a behaviour field.
            if (_frameworkTypeIds.BehavesLikeReference == null)
            {
                return false;
            }

            return field.Signature.IsOfType(_frameworkTypeIds.BehavesLikeReference.Value);
        }

        private bool checkTypeCanBeContext(CilTypeDefinition fixtureType)
        {
            // MoveNext checks that at least one field exists without enumerating them all.
            // Short-circuiting means the constructor and attribute lookups run only for concrete
            // types that have fields.
            return !fixtureType.IsAbstract && fixtureType.Fields.GetEnumerator().MoveNext() && hasParameterlessConstructor(fixtureType) && !isIgnored(fixtureType) && !isBehavior(fixtureType);
        }

        private bool isBehavior(CilTypeDefinition fixtureType)
        {
            // Only attributes declared directly on the type count here; a base class marked as
            // behaviours does not exclude its subclasses.
            return fixtureType.ImplementsAttributeWithoutInheritance(MSpecFrameworkTypeIds.BehaviorsAttribute);
        }

        private bool isIgnored(CilTypeDefinition fixtureType)
        {
            return fixtureType.ImplementsAttributeWithoutInheritance(MSpecFrameworkTypeIds.IgnoreAttribute);
        }

        private bool isIgnored(CilFieldDefinition field)
        {
            // Only attributes placed on the field itself are checked.
            foreach (var attribute in field.CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == MSpecFrameworkTypeIds.IgnoreAttribute)
                {
                    return true;
                }
            }

            return false;
        }

        private bool hasParameterlessConstructor(CilTypeDefinition fixtureType)
        {
            // Any instance constructor with no parameters qualifies; its visibility is not
            // examined.
            foreach (var method in fixtureType.Methods)
            {
                if (method.IsInstanceConstructor && method.Signature.ParameterCount == 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
