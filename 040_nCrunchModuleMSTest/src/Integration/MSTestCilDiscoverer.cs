/*
 * Reads a compiled assembly's CIL metadata to find MSTest tests without running it, turning each
 * qualifying method into a FrameworkTest. FindFrameworkTestsInAssembly resets the per-assembly
 * fields and gathers assembly-level categories. It then visits each non-abstract, unignored type
 * marked as a test class, gathers that fixture's categories and classifies each of its methods.
 * Each classification reaches createTest, either directly or once per data row through
 * createTestCases. createTest merges categories, description and display name from attributes
 * before adding the test to the shared result. Warnings raised while reading category attributes
 * are appended to the result at the end.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.Logging;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using CecilCode = nCrunch.Compiler.Cil.CecilCode;

namespace nCrunch.Module.MSTest.Integration
{
    public class MSTestCilDiscoverer : ITestFrameworkDiscoverer
    {   
        /// <summary>
        /// Filled by extractCategoriesFromCategoryAttribute, one entry per category attribute with
        /// no constructor arguments, so repeats are possible.
        /// </summary>
        protected List<WarningWithHintText> _warnings;

        protected MSTestNames _names;

        /// <summary>
        /// Type ids of the MSTest attributes, built from _names; every attribute check compares
        /// against these.
        /// </summary>
        private MSTestAttributeIds _attributeIds;
        private MSTestCilTestEncoder _encoder;

        private WrappedCilAssembly _assembly;

        /// <summary>
        /// Rebuilt for each assembly from the test component's unique name, so test names are
        /// scoped to that component.
        /// </summary>
        private nCrunch.Common.TestName.Factory _testNameFactory;

        private FrameworkTestSearchResult _result;
        private List<string> _categoriesDeclaredAtAssemblyLevel;
        /// <summary>
        /// Overwritten for each fixture before its methods are visited; createTest reads it through
        /// resolveAttributeDerivedTestData.
        /// </summary>
        private List<string> _categoriesDeclaredAtFixtureLevel;
        /// <summary>
        /// Null until first needed within an assembly, then cached by
        /// resolveITestDataSourceReferenceIndex.
        /// </summary>
        private uint? _iTestDataSourceReferenceIndex;

        public FrameworkTestSearchResult FindFrameworkTestsInAssembly(ReflectedAssembly assembly, FilePath assemblyFilePath, IList<FilePath> referencedAssemblyFilePaths, IList<FilePath> originalReferencedAssemblyFilePaths, ComponentUniqueName testComponentUniqueName, PlatformType platformType, DynamicProxy[] dynamicProxies)
        {
            // Every field below is reset here, so one instance can scan several assemblies in turn
            // but keeps only the latest scan's state.
            _assembly = (WrappedCilAssembly)assembly;
            _result = new FrameworkTestSearchResult();
            _testNameFactory = new nCrunch.Common.TestName.Factory(testComponentUniqueName);
            _names = MSTestNames.GetNamesUsingReferencedAssemblies(referencedAssemblyFilePaths);
            _attributeIds = new MSTestAttributeIds(_names, CilTypeIdGenerator.GenerateTypeId);
            _encoder = new MSTestCilTestEncoder();
            _warnings = new List<WarningWithHintText>();
            // Cleared so a cached index from an earlier assembly's type reference table is never
            // reused.
            _iTestDataSourceReferenceIndex = null;

            PerfTracker.TryTrackActivity("Identify tests from CIL", delegate
            {
                // Must run before the loop because each created test copies the assembly-level
                // list.
                resolveAssemblyLevelCategories();

                foreach (var type in _assembly.UnderlyingAssembly.Types)
                {
                    if (canBeTestFixture(type))
                    {
                        // Runs before the methods are visited so their tests pick up this
                        // fixture's categories.
                        resolveFixtureLevelCategories(type);

                        // Methods inherited from base classes are included, so a base-class test
                        // is reported under each concrete fixture deriving from it.
                        foreach (var method in type.MethodsWithNonRepeatingInheritance)
                        {
                            switch (identifyTestMethodType(method))
                            {
                                case TestMethodType.Standard:
                                    createTest(method, type, null, null, null, null);
                                    break;
                                case TestMethodType.DynamicDataTestMethod:
                                    // The cases come from a member named in the DynamicData
                                    // attribute, so a single test is created carrying the data
                                    // supplier and the static-analysis notation.
                                    createTest(method, type, null, null, extractDynamicDataSourceFromMethod(method), MSTestConsts.StaticAnalysisLimitationNotation);
                                    break;
                                case TestMethodType.CustomDataDynamicTestMethod:
                                    // An attribute implementing the data-source interface produces
                                    // its cases only at run time, so one placeholder test is
                                    // created with a data-row supplier.
                                    createTest(method, type, null, null, new MSTestDataRowParameterSupplier(), MSTestConsts.StaticAnalysisLimitationNotation);
                                    break;
                                case TestMethodType.FixedDataTestMethod:
                                    // Parameterised methods yield one test per DataRow attribute;
                                    // a method with parameters but no DataRow yields none.
                                    createTestCases(method, type);
                                    break;
                                case TestMethodType.None:
                                    break;
                            }
                        }
                    }
                }
            });

            // Added after the tracked activity so every warning from all fixtures is included.
            _result.WarningsWithHintText.AddRange(_warnings);
            return _result;
        }


        /// <summary>
        /// Builds the supplier from the DynamicData constructor arguments, defaulting the source to
        /// the method's own declaring type and assembly. Example: [DynamicData("Cases", 0)] gives
        /// methodName "get_Cases" on the declaring type, while [DynamicData("Cases")] keeps
        /// "Cases".
        /// </summary>
        private MSTestDynamicDataParameterSupplier extractDynamicDataSourceFromMethod(CilMethodDefinition method)
        {
            var testMethodAttribute = default(CilCustomAttribute);
            foreach (var attribute in method.CustomAttributes)
            {
                if (attribute.GetAttributeTypeId() == _attributeIds.DynamicData)
                {
                    testMethodAttribute = attribute;
                    break;
                }
            }

            var declaringType = method.ResolveDeclaringType();

            string propertyName = null;
            var typeName = declaringType.FullName;
            var assemblyName = declaringType.Module.AssemblyName.Name.ToString();
            // Used when the attribute passes no enum argument; only 0 changes the member name
            // below.
            var dataSourceType = 2;

            var attributeValue = testMethodAttribute.GetValue();
            foreach (var parameter in attributeValue.ConstructorArguments)
            {
                var parameterSignature = parameter.ArgumentType;
                switch (parameterSignature.SignatureType)
                {
                    case CecilCode.ElementType.String:
                        propertyName = (string)parameter.Value;
                        break;
                    case CecilCode.ElementType.Class:
                        var unresolvedType = (CilUnresolvedType)parameter.Value;
                        typeName = unresolvedType.GetTypeNameWithoutAssemblySuffix();
                        // The type's assembly short name is preferred, falling back to the
                        // declaring assembly when none can be read.
                        assemblyName = unresolvedType.GetAssemblyShortName() ?? assemblyName;
                        break;
                    case CecilCode.ElementType.ValueType:
                        dataSourceType = (int)parameter.Value;
                        break;
                }
            }

            // A source kind of 0 is treated as a property, so its getter method name is built.
            var methodName = dataSourceType == 0 ? "get_" + propertyName : propertyName;
            return new MSTestDynamicDataParameterSupplier(assemblyName, typeName, methodName);
        }

        private void resolveAssemblyLevelCategories()
        {
            _categoriesDeclaredAtAssemblyLevel = new List<string>(4);

            foreach (var attribute in _assembly.UnderlyingAssembly.AssemblyCustomAttributes)
            {
                var attributeType = attribute.ResolveAttributeType();
                // Walking the whole inheritance chain also matches attributes derived from the
                // category attribute.
                foreach (var inheritedType in attributeType.GetInheritance())
                {
                    if (inheritedType.GetId() == _attributeIds.Category)
                    {
                        extractCategoriesFromCategoryAttribute(_categoriesDeclaredAtAssemblyLevel, attribute);
                    }
                }
            }
        }

        private void resolveFixtureLevelCategories(CilTypeDefinition fixture)
        {
            // A new list per fixture keeps categories from one test class out of the next.
            _categoriesDeclaredAtFixtureLevel = new List<string>(4);
            
            foreach (var attribute in fixture.CustomAttributesWithInheritance)
            {
                try
                {
                    var attributeType = attribute.ResolveAttributeType();
                    foreach (var inheritedType in attributeType.GetInheritance())
                    {
                        if (inheritedType.GetId() == _attributeIds.Category)
                        {
                            extractCategoriesFromCategoryAttribute(_categoriesDeclaredAtFixtureLevel, attribute);
                        }
                    }
                }
                catch (CilResolutionException ex)
                {
                    Logger.LogLine(ex.ToString());
                }
            }
        }
        
        /// <summary>
        /// Each attribute whose type is or derives from DataRow becomes its own test, with that
        /// row's arguments and optional DisplayName.
        /// </summary>
        private void createTestCases(CilMethodDefinition method, CilTypeDefinition fixture)
        {
            foreach (var attribute in method.CustomAttributes)
            {
                var attributeType = attribute.ResolveAttributeType();

                foreach (var inheritedType in attributeType.GetInheritance())
                {
                    if (inheritedType.GetId() == _attributeIds.DataRow)
                    {
                        var resolvedParameters = new MSTestCilResolvedParameters(attribute);

                        if (resolvedParameters == null)
                        {
                            createTest(method, fixture, null, null, new MSTestDataRowParameterSupplier(), MSTestConsts.StaticAnalysisLimitationNotation);
                        }
                        else
                        {
                            var displayName = resolveDisplayName(attribute);
                            createTest(method, fixture, resolvedParameters, displayName, null, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first DisplayName named argument; null lets resolveAttributeDerivedTestData
        /// fall back to a description or a generated name.
        /// </summary>
        private string resolveDisplayName(CilCustomAttribute attribute)
        {
            foreach (var namedArguments in attribute.GetValue().NamedArguments)
            {
                if (namedArguments.Name.ToString() == "DisplayName")
                {
                    var argument = namedArguments.Argument;
                    return (string)argument.Value;
                }
            }

            return null;
        }

        private void createTest(CilMethodDefinition method, CilTypeDefinition fixture, MSTestCilResolvedParameters resolvedParameters, string displayName, IMSTestParameterSupplier parameterSupplier, string notation)
        {
            // The declaring type name can differ from the fixture name when the method is
            // inherited; the metadata token and parameter values also feed the test's identity.
            var resolvedTest = new MSTestResolvedTest(method.Name.ToString(), fixture.FullName, method.ResolveDeclaringType().FullName, (int)method.MetadataToken.Token, resolvedParameters == null ? _noParameters : resolvedParameters.Parameters)
            {
                DataSupplier = parameterSupplier,
                Notation = notation
            };

            // A parameter-resolution error is stored on the test rather than stopping discovery.
            if (resolvedParameters?.ResolutionError != null)
                resolvedTest.EncodingError = resolvedParameters.ResolutionError;

            var test = new FrameworkTest
            {
                TestName = resolvedTest.CreateTestName(_testNameFactory, _encoder),
                ApplicableMember = new DiscoveredCilTestMember(method, method.TransientIdentifier, fixture),
                ClassMethod = ClassMethodSignature.CreateForMethod(fixture.FullName, new MethodSignature(resolvedTest.TestMethodName, _noStringParameters))
            };

            resolveAttributeDerivedTestData(method, test, resolvedTest, displayName);
            // Stores the encoded identity of the resolved test under "MSTestId" in the framework
            // metadata.
            test.FrameworkMetadata["MSTestId"] = resolvedTest.Encode(_encoder);

            LoggingHelper.LogDetailedLine("Found MSTest test: " + test.TestName);
            _result.FrameworkTests.Add(test);
        }

        private void resolveAttributeDerivedTestData(CilMethodDefinition method, FrameworkTest test, MSTestResolvedTest resolvedTest, string displayName)
        {
            // Categories are layered as assembly, then fixture, then method attributes, and
            // duplicates are kept.
            var categories = new List<string>(_categoriesDeclaredAtAssemblyLevel);
            categories.AddRange(_categoriesDeclaredAtFixtureLevel);

            string description = null;

            // Unlike identifyTestMethodType, this includes attributes inherited from overridden
            // base methods.
            var attributes = method.CustomAttributesWithInheritance;
            foreach (var attribute in attributes)
            {
                var attributeId = attribute.GetAttributeTypeId();

                // Skipped by exact id only; an attribute deriving from TestMethod is still walked
                // below.
                if (attributeId == _attributeIds.TestMethod)
                    continue;

                var attributeType = attribute.ResolveAttributeType();

                var types = attributeType.GetInheritance();
                foreach (var inheritedType in types)
                {
                    var inheritedTypeId = inheritedType.GetId();

                    if (inheritedTypeId == _attributeIds.Category)
                    {
                        extractCategoriesFromCategoryAttribute(categories, attribute);
                    }
                    else if (inheritedTypeId == _attributeIds.Description)
                    {
                        foreach (var argument in attribute.GetValue().ConstructorArguments)
                        {
                            // Only the first constructor argument is read; if several description
                            // attributes apply, the last one seen wins.
                            description = (string)argument.Value;
                            break;
                        }
                    }
                    else if (inheritedTypeId == _attributeIds.TestProperty)
                    {
                        extractCategoriesFromTestPropertyAttribute(categories, attribute);
                    }
                }
            }

            test.Categories = categories.ToArray();
            // Precedence is DataRow DisplayName, then description, then the generated display
            // name.
            test.ShortDisplayName = displayName ?? description ?? resolvedTest.CreateDisplayName();
        }

        private void extractCategoriesFromCategoryAttribute(List<string> categories, CilCustomAttribute attribute)
        {
            var attributeValue = attribute.GetValue();

            bool found = false;
            foreach (var argument in attributeValue.ConstructorArguments)
            {
                found = true;
                var value = argument.Value;
                // A string[] value comes from an array constructor argument and each element
                // becomes a category; any other value is cast to a single string.
                if (value is string[])
                {
                    categories.AddRange((string[])value);
                }
                else
                {
                    categories.Add((string)value);
                }
            }

            // An attribute with no constructor arguments carries no category this code can read,
            // so a warning is recorded.
            if (!found)
            {
                _warnings.Add(new WarningWithHintText(Warnings.MSTestCustomCategoryAttributesNotSupported.Id, null));
            }
        }

        /// <summary>
        /// Maps a TestProperty attribute to one category string from its first two constructor
        /// arguments, for example ("Priority", "High") gives "Priority=High", and ("category",
        /// "Slow") gives "Slow".
        /// </summary>
        private void extractCategoriesFromTestPropertyAttribute(List<string> categories, CilCustomAttribute attribute)
        {
            string name = null, value = null;
            foreach (var argument in attribute.GetValue().ConstructorArguments)
            {
                if (name == null)
                {
                    name = (string)argument.Value;
                }
                else if (value == null)
                {
                    value = (string)argument.Value;
                    break;
                }
            }

            if (value == null)
            {
                // With only a name argument, the name is recorded under a Description prefix.
                categories.Add("Description=" + name);
            }
            else
            {
                if (name.CompareCaseInsensitive("Category"))
                {
                    categories.Add(value);
                }
                else
                {
                    categories.Add(name + "=" + value);
                }
            }
        }

        /// <summary>
        /// Classifies a method from its own attributes in declaration order. Ignore wins outright;
        /// the first TestMethod or DataTestMethod sets Standard or FixedData by parameter count.
        /// DynamicData, or any attribute whose type implements the referenced data-source
        /// interface, overrides that result.
        /// </summary>
        private TestMethodType identifyTestMethodType(CilMethodDefinition method)
        {
            if (method.IsAbstract)
                return TestMethodType.None;

            var result = TestMethodType.None;

            var parameterCount = method.Signature.ParameterCount;

            foreach (var attribute in method.CustomAttributes)
            {
                var typeId = attribute.GetAttributeTypeId();

                if (typeId == _attributeIds.Ignore)
                    return TestMethodType.None;

                if (result == TestMethodType.None)
                {
                    if (typeId == _attributeIds.TestMethod || typeId == _attributeIds.DataTestMethod)
                    {
                        // A parameterless method runs once; any parameter means data rows must
                        // supply values.
                        if (parameterCount == 0)
                        {
                            result = TestMethodType.Standard;
                        }
                        else
                        {
                            result = TestMethodType.FixedDataTestMethod;
                        }

                        // Skips the interface check for this attribute, since it has already been
                        // classified.
                        continue;
                    }
                }

                if (typeId == _attributeIds.DynamicData)
                {
                    result = TestMethodType.DynamicDataTestMethod;
                    continue;
                }

                var implementedInterfaces = attribute.ResolveAttributeType().ImplementedInterfaces;
                foreach (var inheritedInterface in implementedInterfaces)
                {
                    // Only interfaces referenced from another assembly are compared, by their row
                    // in this assembly's type reference table.
                    if (inheritedInterface.ScopeType == CilTypeDefOrRefIndexType.Reference && inheritedInterface.TableIndex == resolveITestDataSourceReferenceIndex())
                    {
                        result = TestMethodType.CustomDataDynamicTestMethod;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looked up once per scanned assembly and cached; 0 means the interface is not referenced.
        /// </summary>
        private uint resolveITestDataSourceReferenceIndex()
        {
            if (_iTestDataSourceReferenceIndex.HasValue)
                return _iTestDataSourceReferenceIndex.Value;

            var testDataSourceReference = _assembly.UnderlyingAssembly.Module.TypeRefTable.GetTypeReferenceById(_attributeIds.ITestDataSource);
            if (testDataSourceReference != null)
                _iTestDataSourceReferenceIndex = testDataSourceReference.Value.TableRowIndex;
            else
                _iTestDataSourceReferenceIndex = 0;

            return _iTestDataSourceReferenceIndex.Value;
        }

        /// <summary>
        /// Result of identifyTestMethodType, selecting which createTest path
        /// FindFrameworkTestsInAssembly takes.
        /// </summary>
        private enum TestMethodType
        {
            None,
            Standard,
            FixedDataTestMethod,
            DynamicDataTestMethod,
            CustomDataDynamicTestMethod,
        }

        /// <summary>
        /// Shared empty arrays for tests without data-row parameters and for parameterless method
        /// signatures.
        /// </summary>
        private static readonly object[] _noParameters = new object[0];
        private static readonly string[] _noStringParameters = new string[0];

        /// <summary>
        /// A type qualifies only when it is non-abstract, has a TestClass attribute of its own, and
        /// has no Ignore attribute.
        /// </summary>
        private bool canBeTestFixture(CilTypeDefinition type)
        {
            if (type.IsAbstract)
                return false;

            bool hasTypeLevelAttribute = false;

            foreach (var attribute in type.CustomAttributes)
            {
                var typeId = attribute.GetAttributeTypeId();
                if (typeId == _attributeIds.TestClass)
                    hasTypeLevelAttribute = true;

                if (typeId == _attributeIds.Ignore)
                    return false;
            }

            return hasTypeLevelAttribute;
        }
    }
}
