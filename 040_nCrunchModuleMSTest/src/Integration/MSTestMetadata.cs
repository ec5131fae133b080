/*
 * Defines the abstract set of MSTest type and assembly names that other code matches by name. It
 * picks the concrete set from a project's referenced assemblies and turns selected attribute names
 * into numeric type ids through a caller-supplied resolver. MSTestAttributeIds computes all its
 * ids once in its constructor, so they reflect the names set it was built with.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Reflection;
using nCrunch.Common;
using nCrunch.Common.IO;

namespace nCrunch.Module.MSTest.Integration
{
    public abstract class MSTestNames
    {
        public abstract string Description { get; }
        public abstract string DataSource { get; }
        public abstract string DeploymentItem { get; }
        public abstract string ExpectedException { get; }
        public abstract string TestClass { get; }
        public abstract string TestMethod { get; }
        public abstract string DynamicData { get; }
        public abstract string DataTestMethod { get; }
        public abstract string DataRow { get; }
        public abstract string ITestDataSource { get; }
        public abstract string Ignore { get; }
        public abstract string Timeout { get; }
        public abstract string TestCategoryBase { get; }
        public abstract string TestProperty { get; }
        public abstract string AssemblyInitialize { get; }
        public abstract string AssemblyCleanup { get; }
        public abstract string ClassInitialize { get; }
        public abstract string ClassCleanup { get; }
        public abstract string TestInitialize { get; }
        public abstract string TestCleanup { get; }
        public abstract string TestContextNamespace { get; }
        public abstract string TestContextShortTypeName { get; }
        public abstract string UnitTestOutcomeType { get; }
        public abstract string UnitTestAssemblyFileName { get; }
        public abstract string UnitTestExtensionsAssemblyFileName { get; }
        public abstract string RetryBase { get; }

        /// <summary>
        /// Checks the newest framework name first: a reference whose extensionless file name is
        /// MSTest.TestFramework yields MSTest4Names even if
        /// Microsoft.VisualStudio.TestPlatform.TestFramework is also referenced; with neither, it
        /// falls back to MSTestStandardNames.
        /// </summary>
        public static MSTestNames GetNamesUsingReferencedAssemblies(IList<FilePath> referencedAssemblies)
        {
            var names = new MSTest4Names(); 
            if (referencedAssemblies.Any(r => r.HasSameExtensionlessFileName(names.UnitTestAssemblyFileName)))
                return names;

            var names2017 = new MSTest2017Names(); 
            if (referencedAssemblies.Any(r => r.HasSameExtensionlessFileName(names2017.UnitTestAssemblyFileName)))
                return names2017;

            return new MSTestStandardNames();
        }
        /// <summary>
        /// True by default; MSTest2017Names and, through it, MSTest4Names return false.
        /// </summary>
        public virtual bool UsesDataDirectory { get => true; }
    }

    /// <summary>
    /// Holds one resolved id per attribute or interface name; a field is 0 when its name has no
    /// dot.
    /// </summary>
    public class MSTestAttributeIds
    {
        public readonly ulong TestClass;
        public readonly ulong Ignore;
        public readonly ulong TestMethod;
        public readonly ulong DataTestMethod;
        public readonly ulong DynamicData;
        public readonly ulong Category;
        public readonly ulong Description;
        public readonly ulong TestProperty;
        public readonly ulong DataRow;
        public readonly ulong ITestDataSource;
        /// <summary>
        /// Receives a namespace and a short type name and returns the id stored in each field.
        /// </summary>
        private Func<string, string, ulong> _idResolver;

        public MSTestAttributeIds(MSTestNames names, Func<string, string, ulong> idResolver)
        {
            _idResolver = idResolver;

            TestClass = getTypeId(names.TestClass);
            Ignore = getTypeId(names.Ignore);
            TestMethod = getTypeId(names.TestMethod);
            DataTestMethod = getTypeId(names.DataTestMethod);
            DynamicData = getTypeId(names.DynamicData);
            Category = getTypeId(names.TestCategoryBase);
            Description = getTypeId(names.Description);
            TestProperty = getTypeId(names.TestProperty);
            DataRow = getTypeId(names.DataRow);
            ITestDataSource = getTypeId(names.ITestDataSource);
        }

        private ulong getTypeId(string fullTypeName)
        {
            // Splits at the last dot, so TestClassAttribute's full name yields namespace
            // Microsoft.VisualStudio.TestTools.UnitTesting and short name TestClassAttribute. A
            // name without a dot, such as NotSupportedInThisVersion, gives 0 without calling the
            // resolver.
            var lastDot = fullTypeName.LastIndexOf('.');
            if (lastDot < 0)
                return 0;

            return _idResolver(fullTypeName.Substring(0, lastDot), fullTypeName.Substring(lastDot + 1));
        }
    }
}
