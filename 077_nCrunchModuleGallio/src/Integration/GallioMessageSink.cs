/*
 * Collects the tests Gallio reports while exploring an assembly and turns each into an NCrunch
 * FrameworkTest. Only TestDiscoveredMessages matter here. Ignored or pending tests are dropped,
 * type-level elements record fixture categories, and method-level elements are mapped and added to
 * DiscoveredTests. Mapping takes one of two routes, depending on whether the assembly was read
 * statically through WrappedCilAssembly or reflected. Each test's categories combine its own
 * metadata with those last recorded for a fixture, so a fixture's message must arrive before the
 * messages for its tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallio.Common.Collections;
using Gallio.Common.Diagnostics;
using Gallio.Common.Markup;
using Gallio.Common.Messaging;
using Gallio.Common.Reflection;
using Gallio.Common.Reflection.Impl;
using Gallio.Model;
using Gallio.Model.Messages;
using Gallio.Model.Messages.Exploration;
using Gallio.Model.Schema;
using nCrunch.Common;
using nCrunch.Common.Logging;
using nCrunch.Compiler;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using SRM = System.Reflection;

namespace nCrunch.Module.Gallio.Integration
{
    internal class GallioMessageSink : IMessageSink
    {
        /// <summary>
        /// Categories from the most recently discovered fixture. They are overwritten on each
        /// type-level message and reused for every method message that follows.
        /// </summary>
        private IList<string> _fixtureCategories;
        private readonly IList<FrameworkTest> _discoveredTests = new List<FrameworkTest>();
        private TestName.Factory _testNameFactory;
        private ReflectedAssembly _assembly;
        private DiscoveredTestAssembly _testAssembly;

        public GallioMessageSink(TestName.Factory testNameFactory, ReflectedAssembly assembly)
        {
            _assembly = assembly;
            _testNameFactory = testNameFactory;

            // DiscoveredTestAssembly is only needed by the reflection route in mapGallioTest, so
            // it stays null for CIL-wrapped assemblies.
            if (!(assembly is WrappedCilAssembly))
                _testAssembly = new DiscoveredTestAssembly(assembly);
        }

        public void Publish(Message message)
        {
            if (message is TestDiscoveredMessage)
            {
                TestDiscoveredMessage testDiscoveredMessage = (TestDiscoveredMessage)message;

                LoggingHelper.LogDetailedLine("Gallio has discovered a test: " + testDiscoveredMessage.Test.FullName);

                // Tests carrying an ignore or pending reason never reach DiscoveredTests.
                if (testDiscoveredMessage.Test.Metadata.ContainsKey(MetadataKeys.IgnoreReason) ||
                    testDiscoveredMessage.Test.Metadata.ContainsKey(MetadataKeys.PendingReason))
                {
                  LoggingHelper.LogDetailedLine("Test is ignored: " + testDiscoveredMessage.Test.FullName);
                  return;  
                }
                  
                if (testDiscoveredMessage.Test.CodeElement != null)
                {
                    if (testDiscoveredMessage.Test.CodeElement.Kind == CodeElementKind.Method)
                    {
                        FrameworkTest test = mapGallioTest(testDiscoveredMessage.Test);

                        _discoveredTests.Add(test);
                    }
                    else if (testDiscoveredMessage.Test.CodeElement.Kind == CodeElementKind.Type)
                    {
                        _fixtureCategories = getCategories(testDiscoveredMessage.Test.Metadata);
                    }
                }
            }
            else
            {
                LoggingHelper.LogDetailedLine("Gallio message: " + message);
            }
        }

        public IList<FrameworkTest> DiscoveredTests
        {
            get { return _discoveredTests; }
        }

        private FrameworkTest mapGallioTest(TestData test)
        {
            var frameworkTest = new FrameworkTest();
            frameworkTest.TestName = constructTestNameFromElement(test.CodeElement);
            // Gallio's own test id is stored under "TestId", the same string that
            // GallioMetadataKeys.TestId holds.
            frameworkTest.FrameworkMetadata["TestId"] = test.Id;

            // For statically read assemblies, the code element is a StaticMethodWrapper whose
            // handles are CIL definitions. The signature is built from the method name with an
            // empty parameter list.
            if (_assembly is WrappedCilAssembly)
            {
                var underlyingAssembly = ((WrappedCilAssembly)_assembly).UnderlyingAssembly;
                var methodDefinition = (CilMethodDefinition)((StaticMethodWrapper) test.CodeElement).Handle;
                var typeDefinition = (CilTypeDefinition)((StaticMethodWrapper)test.CodeElement).ReflectedType.Handle;

                frameworkTest.ClassMethod =
                    ClassMethodSignature.CreateForMethod(typeDefinition.FullName,
                                                         new MethodSignature(methodDefinition.Name.ToString(),
                                                                             Empty<string>.Array));

                frameworkTest.ApplicableMember = new DiscoveredCilTestMember(methodDefinition, methodDefinition.TransientIdentifier, typeDefinition);
            }
            else
            {
                // Reflection route: the fixture type comes from the constructed test name. The
                // first method, inherited ones included, whose name equals Gallio's member name is
                // taken, so among overloads the first one listed wins.
                var type = _assembly.GetTypeByFullName(frameworkTest.TestName.FixtureTypeNameWithoutParameters);
                var method = type.MethodsWithInheritance.First(m => m.Name == test.CodeElement.CodeReference.MemberName);

                frameworkTest.ClassMethod = method.GetClassMethodSignature(type);
                frameworkTest.ApplicableMember = new DiscoveredTestMember(method, method.GetTransientIdentifier(), type, _testAssembly);
            }

            var categories = getCategories(test.Metadata);
            categories.AddRange(_fixtureCategories);
            frameworkTest.Categories = categories.ToArray();

            LoggingHelper.LogDetailedLine("Test recognised by NCrunch: " + frameworkTest.TestName);

            return frameworkTest;
        }

        private List<string> getCategories(PropertyBag metadata)
        {
            var categories = new List<string>();
            foreach (var entry in metadata)
            {
                // Keys other than TestKind that have exactly one value become categories. A
                // "Category" key, in any case, contributes its value alone, and other keys become
                // "Key=Value"; for example Category=Fast gives "Fast" and Priority=1 gives
                // "Priority=1". Multi-valued entries are skipped.
                if (entry.Key != MetadataKeys.TestKind && entry.Value.Count == 1)
                {
                    if (entry.Key.CompareCaseInsensitive("Category"))
                        categories.Add(entry.Value.Single());
                    else
                        categories.Add(entry.Key + "=" + entry.Value.Single());
                }
            }
            return categories;
        }

        private TestName constructTestNameFromElement(ICodeElementInfo codeElement)
        {
            var methodInfo = (IMethodInfo)codeElement;
            // A declaring type that differs from the reflected type means the method is inherited.
            // The member name is then prefixed with the base type's short name, so Run declared on
            // Base and reached through Derived becomes fixture Derived, member "Base:Run".
            if (methodInfo.DeclaringType.FullName != codeElement.CodeReference.TypeName)
            {
                // Test inherited from base type
                return _testNameFactory.CreateTestName(codeElement.CodeReference.TypeName, methodInfo.DeclaringType.Name + ":" + methodInfo.Name);
            }

            return _testNameFactory.CreateTestName(methodInfo.DeclaringType.FullName, methodInfo.Name);                        
        }
    }
}
