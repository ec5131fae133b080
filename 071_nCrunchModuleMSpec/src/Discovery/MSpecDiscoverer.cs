/*
 * Finds MSpec specifications in a reflected test assembly and turns each one into a framework
 * test. For every flattened type, MSpecDiscoverer asks the finder returned by GetSpecFinder for
 * that type's specs. The finder keeps only types that can act as contexts, reads their Tags
 * attribute values, and collects each It field, plus the It fields of any behavior type named by a
 * Behaves_like<T> field. createFrameworkTest then maps each discovered spec to a FrameworkTest,
 * using the DiscoveredTestAssembly stored by the current search. MSpecCilSpec holds a spec
 * described by CIL definitions, and MSpecFrameworkTypeIds resolves the framework's type references
 * inside a CIL assembly.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Module.MSpec.Integration;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Frameworks.MSpec;
using nCrunch.TestExecution.Reflection;

namespace nCrunch.Module.MSpec.Discovery
{
    /// <summary>
    /// Holds one specification field found through CIL metadata, together with the context type
    /// that owns the test. For a spec brought in through a behavior, it also holds the shortened
    /// behavior type name.
    /// </summary>
    public class MSpecCilSpec
    {
        private readonly CilTypeDefinition _contextType;
        private readonly string _simplifiedBehaviorTypeName;

        public MSpecCilSpec(CilFieldDefinition applicableField, CilTypeDefinition contextType, string simplifiedBehaviorTypeName, string[] tags, CilMethodDefinition? applicableLambdaMethod)
        {
            ApplicableField = applicableField;
            Tags = tags;
            _simplifiedBehaviorTypeName = simplifiedBehaviorTypeName;
            _contextType = contextType;
            ApplicableLambdaMethod = applicableLambdaMethod;
        }

        public string[] Tags { get; private set; }
        public CilFieldDefinition ApplicableField { get; private set; }
        public CilMethodDefinition? ApplicableLambdaMethod { get; private set; }

        /// <summary>
        /// The signature is built from the context type and the spec field name, so a behavior's
        /// spec is keyed to the context that includes it rather than to the behavior type.
        /// </summary>
        public ClassMethodSignature GetMethodSignature()
        {
            return ClassMethodSignature.CreateForMethod(_contextType.FullName, new MethodSignature(ApplicableField.Name.ToString()));
        }

        public TestName GetTestName(TestName.Factory factory)
        {
            // Without a behavior name the test is named after the field alone. With one, the
            // behavior name is prefixed: context My.Spec with behavior SomeBehavior and field
            // should_work gives "SomeBehavior:should_work", with My.Spec as the first part.
            if (_simplifiedBehaviorTypeName == null)
                return factory.CreateTestName(_contextType.FullName, ApplicableField.Name.ToString());

            return factory.CreateTestName(_contextType.FullName, _simplifiedBehaviorTypeName + ":" + ApplicableField.Name);
        }
    }
    
    /// <summary>
    /// Base discoverer whose subclasses choose the finder, and therefore how tag values are read.
    /// </summary>
    public abstract class MSpecDiscoverer : ITestFrameworkDiscoverer
    {
        /// <summary>
        /// Set at the start of each search and read by createFrameworkTest. Two searches running at
        /// once on one instance would share it.
        /// </summary>
        private DiscoveredTestAssembly _assembly;

        protected abstract MSpecFinder GetSpecFinder();

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths, 
            ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
        {
            _assembly = new DiscoveredTestAssembly(assembly);

            var result = new FrameworkTestSearchResult();
            var testNameFactory = new TestName.Factory(testComponentUniqueName);

            // GetSpecFinder is called once per type. A finder's list keeps growing across calls,
            // so the dynamic discoverer's new finder per call is what keeps each type's results
            // separate.
            foreach(var contextType in assembly.GetFlattenedTypes())
            {
                var frameworkTests = GetSpecFinder().FindSpecsForType(contextType).Select(t => createFrameworkTest(t, testNameFactory, contextType)).ToArray();

                // Each found test is written to standard output as it is discovered.
                frameworkTests.Do(t => System.Console.WriteLine("Found MSpec test: " + t.TestName));

                result.FrameworkTests.AddRange(frameworkTests);
            }

            return result;
        }

        /// <summary>
        /// FixtureIsAtomic is always true here. The member carries the lambda method's transient
        /// identifier when the spec field has an assigned lambda, or
        /// TransientClassMethodIdentifier.Null when it does not. The display name is formatted from
        /// the full test name, and the spec's tags become its categories.
        /// </summary>
        private FrameworkTest createFrameworkTest(MSpecDiscoveredSpec discoveredSpec, TestName.Factory testNameFactory, ReflectedType contextType)
        {
            var testName = discoveredSpec.GetTestName(testNameFactory);
            return new FrameworkTest
            {
                TestName = testName,
                FixtureIsAtomic = true,
                ClassMethod = discoveredSpec.ApplicableField.GetClassMethodSignature(contextType),
                ApplicableMember = new DiscoveredTestMember(discoveredSpec.ApplicableField, discoveredSpec.ApplicableLambdaMethod == null ? TransientClassMethodIdentifier.Null : discoveredSpec.ApplicableLambdaMethod.GetTransientIdentifier(), contextType, _assembly),
                ShortDisplayName = MSpecNamingHelper.Format(testName.TestNameWithParameters),
                Categories = discoveredSpec.Tags
            };
        }
    }

    /// <summary>
    /// A new MSpecDynamicFinder per call gives each type an empty spec list.
    /// </summary>
    public class MSpecDynamicDiscoverer : MSpecDiscoverer
    {
        protected override MSpecFinder GetSpecFinder()
        {
            return new MSpecDynamicFinder();
        }
    }

    public class MSpecDynamicFinder : MSpecFinder
    {
        /// <summary>
        /// Tag objects are read through reflection only: the attribute's Tags property is
        /// enumerated, and each element's Name property is cast to string, keeping the order in
        /// which the tags arrive.
        /// </summary>
        protected override string[] ResolveTagValues(ReflectedAttribute attribute)
        {
            var tagsObject = (System.Collections.IEnumerable)attribute.GetPropertyValue("Tags");
            var result = new List<string>();
            foreach (var tagObject in tagsObject)
            {
                var tagName = (string)tagObject.GetType().GetProperty("Name").GetValue(tagObject, null);
                result.Add(tagName);                
            }

            return result.ToArray();
        }
    }

    /// <summary>
    /// Collects specs into one list per instance. FindSpecsForType appends to that list and returns
    /// it, so specs from earlier calls on the same finder remain in it.
    /// </summary>
    public abstract class MSpecFinder
    {
        private IList<MSpecDiscoveredSpec> _discoveredSpecs = new List<MSpecDiscoveredSpec>();

        protected abstract string[] ResolveTagValues(ReflectedAttribute attribute);

        public IList<MSpecDiscoveredSpec> FindSpecsForType(ReflectedType type)
        {
            // A type that fails the context check adds nothing, but the accumulated list is still
            // returned.
            if (checkTypeCanBeContext(type))
            {
                var contextTags = resolveTagsForType(type);                
                // The type is passed as both the context and the source of fields. Tags found on
                // the context also apply to specs pulled in from its behaviors.
                locateSpecificationsInContext(type, type, contextTags);
            }
            return _discoveredSpecs;
        }

        private string[] resolveTagsForType(ReflectedType type)
        {
            return
                type.GetValuesFromNamedAttributes(new[] { "Machine.Specifications.TagsAttribute" }, 
                                x => ResolveTagValues(x)).ToArray();
        }

        /// <summary>
        /// An It field becomes a spec with no behavior name. A Behaves_like&lt;T&gt; field makes
        /// the search descend into T, recording T's specs under this context.
        /// </summary>
        private void locateSpecificationsInContext(ReflectedType contextType, ReflectedType specificationType, string[] tags)
        {
            foreach (var applicableField in getMSpecApplicableFields(specificationType))
            {
                if (checkFieldIsSpecification(applicableField))
                {
                    _discoveredSpecs.Add(new MSpecDiscoveredSpec(applicableField, contextType, null, tags, applicableField.GetRelevantMethodForAssignedLambdaExpression()));
                }
                else if (checkFieldIsBehavior(applicableField))
                {
                    // checkFieldIsBehavior has already required HasGenericArguments, so First()
                    // finds an element here. The type and its simplified name are taken from the
                    // same position.
                    var behaviorType = applicableField.FieldType.GenericArguments.First();
                    var simplifiedBehaviorTypeName = applicableField.FieldType.GenericArgumentSimplifiedFullTypeNames.First();

                    if (behaviorType != null)
                        locateSpecificationsInBehavior(contextType, behaviorType, getShortenedSimplifiedTypeName(behaviorType, simplifiedBehaviorTypeName), tags);
                }
            }
        }

        /// <summary>
        /// Strips the namespace and its dot from the simplified name. For example, namespace
        /// "My.Tests" is 8 characters, so "My.Tests.SomeBehavior" gives Substring(9) =
        /// "SomeBehavior". A type with no namespace keeps its name unchanged, and the simplified
        /// name is expected to begin with the namespace.
        /// </summary>
        private string getShortenedSimplifiedTypeName(ReflectedType type, string simplifiedBehaviorTypeName)
        {
            if (string.IsNullOrEmpty(type.Namespace))
                return simplifiedBehaviorTypeName;

            return simplifiedBehaviorTypeName.Substring(type.Namespace.Length + 1);
        }

        /// <summary>
        /// Only the behavior's It fields count; Behaves_like fields inside a behavior are not
        /// followed. Each spec is recorded under the context type with the behavior name attached.
        /// </summary>
        private void locateSpecificationsInBehavior(ReflectedType contextType, ReflectedType behaviorType, string simplifiedBehaviorTypeName, string[] tags)
        {
            foreach (var applicableField in getMSpecApplicableFields(behaviorType))
            {
                if (checkFieldIsSpecification(applicableField))
                    _discoveredSpecs.Add(new MSpecDiscoveredSpec(applicableField, contextType, simplifiedBehaviorTypeName, tags, applicableField.GetRelevantMethodForAssignedLambdaExpression()));
            }
        }

        /// <summary>
        /// Skips static fields, fields marked with IgnoreAttribute, and fields whose names contain
        /// '&lt;', which C# source identifiers cannot contain.
        /// </summary>
        private IEnumerable<ReflectedField> getMSpecApplicableFields(ReflectedType specificationType)
        {
            return specificationType.Fields
                .Where(f => !f.IsStatic && !f.Name.Contains("<") && !isIgnored(f));
        }

        private static bool checkFieldIsSpecification(ReflectedField field)
        {
            return field.FieldType.FullName == "Machine.Specifications.It";
        }

        private static bool checkFieldIsBehavior(ReflectedField field)
        {
            // StartsWith accepts any text after Behaves_like`1 in the full name, and
            // HasGenericArguments guarantees there is a behavior type to read.
            return field.FieldType.FullName.StartsWith("Machine.Specifications.Behaves_like`1") &&
                   field.FieldType.HasGenericArguments;
        }

        /// <summary>
        /// A context must be non-abstract, have a non-null field collection and a constructor with
        /// zero parameters, and carry neither IgnoreAttribute nor BehaviorsAttribute. Behavior
        /// classes are therefore reached only through Behaves_like fields.
        /// </summary>
        private static bool checkTypeCanBeContext(ReflectedType fixtureType)
        {
            return !fixtureType.IsAbstract &&
                   fixtureType.Fields != null &&
                   hasParameterlessConstructor(fixtureType) &&
                   !isIgnored(fixtureType) && 
                   !isBehavior(fixtureType);
        }

        private static bool isBehavior(ReflectedType fixtureType)
        {
            return fixtureType.HasAttributeWithTypeNameWithoutInheritance("Machine.Specifications.BehaviorsAttribute");
        }

        private static bool isIgnored(ReflectedType fixtureType)
        {
            return fixtureType.HasAttributeWithTypeNameWithoutInheritance("Machine.Specifications.IgnoreAttribute");
        }

        private static bool isIgnored(ReflectedField field)
        {
            return field.ImplementsAttributeWithoutInheritance("Machine.Specifications.IgnoreAttribute");
        }
    
        private static bool hasParameterlessConstructor(ReflectedType fixtureType)
        {
            return fixtureType.Methods.Where(x => x.IsConstructor).Any(x => x.ParameterCount == 0);
        }
    }

    /// <summary>
    /// The static type ids are computed from namespace and name once per process. An instance
    /// resolves only the It, Behaves_like`1 and Establish ids against one CIL assembly's type
    /// references.
    /// </summary>
    public class MSpecFrameworkTypeIds
    {
        public static readonly ulong BehaviorsAttribute = CilTypeIdGenerator.GenerateTypeId("Machine.Specifications", "BehaviorsAttribute");
        public static readonly ulong IgnoreAttribute = CilTypeIdGenerator.GenerateTypeId("Machine.Specifications", "IgnoreAttribute");
        public static readonly ulong TagsAttribute = CilTypeIdGenerator.GenerateTypeId("Machine.Specifications", "TagsAttribute");
        public static readonly ulong BehavesLike = CilTypeIdGenerator.GenerateTypeId("Machine.Specifications", "Behaves_like`1");
        public static readonly ulong It = CilTypeIdGenerator.GenerateTypeId("Machine.Specifications", "It");
        public static readonly ulong Establish = CilTypeIdGenerator.GenerateTypeId("Machine.Specifications", "Establish");

        public CilTypeDefOrRefIndex? ItReference;
        public CilTypeDefOrRefIndex? BehavesLikeReference;
        public CilTypeDefOrRefIndex? EstablishReference;
        public CilAssembly Assembly;

        public MSpecFrameworkTypeIds(CilAssembly assembly)
        {
            Assembly = assembly;

            ItReference = resolveReference(It);
            BehavesLikeReference = resolveReference(BehavesLike);
            EstablishReference = resolveReference(Establish);
        }

        private CilTypeDefOrRefIndex? resolveReference(ulong typeId)
        {
            // When the assembly has no reference with that id, the result is an empty nullable and
            // the matching field stays null. Otherwise the row index is wrapped as a TypeDefOrRef
            // coded index of TypeReference kind.
            var typeReference = Assembly.TypeReferences.GetTypeReferenceById(typeId);
            if (!typeReference.HasValue)
                return new CilTypeDefOrRefIndex?();

            return new CilTypeDefOrRefIndex(typeReference.Value.TableRowIndex, CilTypeDefOrRefIndexType.TypeReference);
        }        
    }
}
