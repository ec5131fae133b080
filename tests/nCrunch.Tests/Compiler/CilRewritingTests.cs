/*
 * Compiles small C# sources to temporary assemblies and puts them through the CIL library. The
 * tests write an assembly back unchanged, instrument one for coverage and run it, hash a method's
 * IL, and detect side effects in ToString. Others read an assembly-level isolation attribute,
 * resolve a nested type from a module and index inspection elements. Each test instance gets its
 * own GUID-named directory, which compile uses unless given another, and metadata is read inside a
 * session opened on a fresh CilContext. The instrumentation test changes process-wide state: it
 * registers a thread factory with the service locator and sets the static coverage listener's
 * recorder, which it resets afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler;
using nCrunch.Compiler.CapacityAllocation;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.DnxIntegration;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.Compiler.PlatformTypes;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Compiler.StaticManipulation;
using nCrunch.Compiler.StaticManipulation.CrunchAttributes;
using nCrunch.Common.Threading;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestRuntime;
using nCrunch.TestRuntime.RuntimeDataInspection;
using Xunit;

namespace nCrunch.Tests.Compiler
{
    /// <summary>
    /// The build step reads each built assembly, rewrites method bodies in it and writes it back,
    /// and hashes its methods to tell which ones changed.
    /// </summary>
    [Collection("ServiceLocator")]
    public class CilRewritingTests
    {
        /// <summary>
        /// Compute(9) adds the even numbers below 9: 0+2+4+6+8 = 20. Describe(null) throws
        /// NullReferenceException inside the try and returns "none". Between them they give the
        /// rewriting tests a loop, a branch and a catch block.
        /// </summary>
        private const string SampleSource = @"
public static class Sample
{
    public static int Compute(int n)
    {
        int total = 0;
        for (int i = 0; i < n; i++)
        {
            if (i % 2 == 0)
                total += i;
        }
        return total;
    }

    public static string Describe(object value)
    {
        try { return value.ToString(); }
        catch (System.NullReferenceException) { return ""none""; }
    }
}";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test method gets a directory of its
        /// own.
        /// </summary>
        private readonly DirectoryPath _directory = DirectoryPath.FromAbsolutePath(Path.Combine(Path.GetTempPath(), "nCrunchCilTests", Guid.NewGuid().ToString("N")));

        private FilePath compile(string assemblyName, string source, DirectoryPath directory = null)
        {
            // Callers that reuse an assembly name pass a fresh directory so their output files do
            // not overwrite each other.
            directory = directory ?? _directory;
            directory.EnsureExists();
            var outputFile = directory.GetFile(assemblyName + ".dll");
            // Without debug information no symbol file is written beside the assembly.
            var parameters = new CompilerParameters {OutputAssembly = outputFile.AbsolutePath, GenerateExecutable = false, IncludeDebugInformation = false};
            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromSource(parameters, source);
                // On errors the compiler's output lines are joined into the failure message.
                Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Output.Cast<string>()));
            }

            return outputFile;
        }

        /// <summary>
        /// Linear search by simple names that returns the first match; it throws rather than
        /// returning null, so a wrong name fails at once.
        /// </summary>
        private static CilMethodDefinition findMethod(CilAssembly assembly, string typeName, string methodName)
        {
            foreach (var type in assembly.Types)
            {
                if (type.Name == typeName)
                {
                    foreach (var method in type.Methods)
                    {
                        if (method.Name == methodName)
                            return method;
                    }
                }
            }

            throw new InvalidOperationException(typeName + "." + methodName + " not found");
        }

        private static object invoke(FilePath assemblyFile, string typeName, string methodName, params object[] arguments)
        {
            // Assembly.LoadFrom loads into the test process itself, which is why callers give each
            // assembly a GUID in its name.
            return Assembly.LoadFrom(assemblyFile.AbsolutePath).GetType(typeName).GetMethod(methodName).Invoke(null, arguments);
        }

        [Fact]
        public void AnAssemblyWrittenBackUnchangedBehavesAsBefore()
        {
            var sourceFile = compile("RoundTrip" + Guid.NewGuid().ToString("N"), SampleSource);
            // Same file name in an out subdirectory, so the written assembly does not replace the
            // one it was read from.
            var targetFile = _directory.GetDirectory("out").GetFile(sourceFile.GetFileName());
            targetFile.Directory.EnsureExists();

            // Load, begin manipulation toward the target file and write, with nothing changed in
            // between.
            CilAssembly.Load(sourceFile, new CilContext()).BeginManipulation(targetFile).WriteToFile();

            // The rewritten file reads back through the Cil library as well as through the runtime.
            Assert.Equal(sourceFile.GetExtensionlessFileName(), CilAssembly.Load(targetFile, new CilContext()).Name.Name.ToString());
            // 20 and "none" are the results traced for SampleSource, so the rewritten code must
            // behave exactly as compiled.
            Assert.Equal(20, invoke(targetFile, "Sample", "Compute", 9));
            Assert.Equal("none", invoke(targetFile, "Sample", "Describe", new object[] {null}));
        }

        [Fact]
        public void AnInstrumentedAssemblyStillComputesAndReportsTheLinesItRuns()
        {
            // The build step's path: a built assembly and its portable PDB, instrumented for
            // coverage as a whole, then run with a recorder standing in for the engine's.
            var codeFile = _directory.GetFile("Sample.cs");
            codeFile.Directory.EnsureExists();
            File.WriteAllText(codeFile.AbsolutePath, SampleSource);
            // The assembly and its portable PDB end up in the test directory beside the code file.
            var assemblyFile = compileWithPortablePdb("Instrumented" + Guid.NewGuid().ToString("N"), codeFile);

            var codeFileId = new MemberId(codeFile.AbsolutePath);
            var lineMap = new ComponentSourceLineMap();
            // The line count sizes the map with one marker per source line of the only file.
            lineMap.AddCodeFileToMap(codeFileId, SampleSource.Split('\n').Length);
            // The recorder below ignores the component mapping id, so its value plays no part in
            // the assertions.
            var parameters = new ComponentInstrumentationParameters
            {
                InstrumentAssembly = true,
                PlatformType = new ClassicListenerPlatform(),
                ComponentUniqueName = new ComponentUniqueName("Sample"),
                ComponentMappingId = 7,
                ReferenceAssemblyHashContainer = new StaticReferenceAssemblyHashContainer(new Dictionary<string, Hash>()),
                CodeFileIdsByFilePath = new Dictionary<FilePath, MemberId> {{codeFile, codeFileId}},
                CodeFilePathsByWorkspaceFilePath = new Dictionary<FilePath, FilePath> {{codeFile, codeFile}},
                InstrumentationDirectivesByCodeFileId = new Dictionary<MemberId, ParsedInlineDirectives>(),
                SourceLineMap = lineMap,
                WorkspaceBasePath = _directory,
                LoadOutput = new LoadOutput {Language = ProgrammingLanguage.CSharp},
                RdiDataTypeHandlers = new RegisteredRdiDataTypeHandler[0]
            };
            parameters.TestFrameworkSelection = new TestFrameworkSelection(new TestFrameworkDescription[0], new TestFrameworkDescription[0]);
            // Post-processing takes the assembly path from this output and writes its results,
            // such as the surface hash and class method data, back into it.
            var buildOutput = new BuildOutput {CompiledAssemblyFilePath = assemblyFile};
            // The class sits in xUnit's ServiceLocator collection, so it does not run in parallel
            // with other classes of that collection.
            ServiceLocator.Instance.AddInstance<IThreadFactory>(new ThreadFactory());
            // As the engine does it: the post-build tasks on this thread and two more.
            new RemoteBuildRunner().PerformPostProcessingOfBuiltAssembly(parameters, buildOutput, new TwoSpareThreads());
            // SourceLines is indexed by marker index and is true for lines that got
            // instrumentation, as the assertions below read it.
            var output = buildOutput.InstrumentationOutput;
            Assert.NotNull(buildOutput.AssemblySurfaceHash);
            Assert.NotNull(buildOutput.ClassMethodData);

            // Reset before and after, so the static listener holds this recorder only while
            // Compute runs.
            var recorder = new LineRecorder();
            TestCoverageEventListener.Reset();
            TestCoverageEventListener.ExecutionDataRecorder = recorder;
            try
            {
                // The file at the built path is the instrumented one, so running it feeds the
                // recorder.
                Assert.Equal(20, invoke(assemblyFile, "Sample", "Compute", 9));
            }
            finally
            {
                TestCoverageEventListener.Reset();
            }

            // Marker index = line - 1 for the only file. "total += i;" ran; the catch block of
            // Describe was instrumented but never ran.
            var lines = SampleSource.Split('\n').ToList();
            // FindIndex over the lines split on '\n' gives a zero-based line number, which is the
            // marker index.
            var addLine = lines.FindIndex(l => l.Contains("total += i;"));
            var catchLine = lines.FindIndex(l => l.Contains("return \"none\";"));
            Assert.True(output.SourceLines[addLine] && output.SourceLines[catchLine]);
            // Compute(9) reaches total += i for i = 0, 2, 4, 6 and 8, so that line is recorded,
            // and Describe is never called, so its catch line is not.
            Assert.Contains(addLine, recorder.Lines);
            Assert.DoesNotContain(catchLine, recorder.Lines);
            // Each recorded line must also be listed as instrumented, so no marker fires on a line
            // the output does not list.
            Assert.All(recorder.Lines, line => Assert.True(output.SourceLines[line]));
        }

        private FilePath compileWithPortablePdb(string assemblyName, FilePath codeFile)
        {
            // The C# compiler here writes Mono symbols; Cecil turns them into a portable PDB as
            // Roslyn would have written.
            var monoSymbolsFile = _directory.GetDirectory("mdb").GetFile(assemblyName + ".dll");
            monoSymbolsFile.Directory.EnsureExists();
            var compilerParameters = new CompilerParameters {OutputAssembly = monoSymbolsFile.AbsolutePath, IncludeDebugInformation = true};
            using (var provider = new CSharpCodeProvider())
                Assert.False(provider.CompileAssemblyFromFile(compilerParameters, codeFile.AbsolutePath).Errors.HasErrors);

            var assemblyFile = _directory.GetFile(assemblyName + ".dll");
            // Reads the module with its Mono symbols, then writes the assembly with a portable
            // PDB, and disposes the module afterwards.
            using (var module = ModuleDefinition.ReadModule(monoSymbolsFile.AbsolutePath, new ReaderParameters {ReadSymbols = true, SymbolReaderProvider = new MdbReaderProvider()}))
                module.Write(assemblyFile.AbsolutePath, new WriterParameters {WriteSymbols = true, SymbolWriterProvider = new PortablePdbWriterProvider()});
            return assemblyFile;
        }

        /// <summary>
        /// Classic-framework build platform that returns its inputs unchanged and points
        /// instrumentation at the listener types of the test runtime assembly.
        /// </summary>
        private class ClassicListenerPlatform : IBuildPlatformType
        {
            public PlatformType PlatformType => PlatformType.DotNetClassic;
            public bool UsesMSTestDeploymentDirectories => false;
            public FilePath GetRuntimeAssemblyPath(FilePath assemblyPath) => assemblyPath;
            public FilePath[] GetAssemblyReferenceFilePathsForInstrumentation(DirectoryPath[] targetFrameworkDirectories, FilePath[] references) => references;
            public IBuildTargetRemover GetBuildTargetRemover(BuildXml buildXml, Dictionary<string, string> globalProperties, ComponentBuildParameters parameters, BuildImportInjectionPoint injectionPoint) => new DefaultBuildTargetRemover(buildXml);
            public void ProcessBuildAnalysisResult(LoadTimeQuery query, ComponentBuildAnalysisResult result, ComponentLoadParameters parameters, string[] importedTargetFiles) { }

            public EventListenerTypes GetEventListenerTypesForInstrumentation(CilContext context)
            {
                // Loaded from the listener type's own assembly file, so the instrumented code
                // calls the same static TestCoverageEventListener the test sets its recorder on.
                var listenerAssembly = CilAssembly.Load(FilePath.FromAbsolutePath(typeof(TestCoverageEventListener).Assembly.Location), context);
                return new EventListenerTypes(listenerAssembly.GetTypeById(CilTypeIdGenerator.GenerateTypeId(typeof(TestCoverageEventListener).Namespace, nameof(TestCoverageEventListener))),
                    listenerAssembly.GetTypeById(CilTypeIdGenerator.GenerateTypeId(typeof(RdiEventListener).Namespace, nameof(RdiEventListener))));
            }
        }

        private class TwoSpareThreads : IBackgroundTaskProcessor
        {
            /// <summary>
            /// Math.Min caps each grant at two: a request for 5 gets 2 and a request for 1 gets 1;
            /// releasing does nothing since no count is kept.
            /// </summary>
            public IReservedCapacity TryReserveCapacity(int requestedCapacity) => new ReservedQueueCapacity(Math.Min(requestedCapacity, 2), this);
            public void ReleaseCapacity(int capacity) { }
        }

        /// <summary>
        /// Collects marker indexes from both the plain and the timed line calls, ignoring the
        /// component mapping id, so a line counts as run whichever call the instrumented code
        /// makes.
        /// </summary>
        private class LineRecorder : IExecutionDataRecorder
        {
            public readonly HashSet<int> Lines = new HashSet<int>();
            public void MarkExecutionOfLine(int componentMappingId, int lineMarkerIndex) => Lines.Add(lineMarkerIndex);
            public void MarkTestLineExecutionTime(int componentMappingId, int lineMarkerIndex, uint tickCount) => Lines.Add(lineMarkerIndex);
            public void MarkCoverageOfClass(int componentMappingId, int classIndex) { }
            public TestExecutionMap[] PullExecutionMaps() => new TestExecutionMap[0];
            public void SetExecutionMaps(TestExecutionMap[] maps) { }
            public void Dispose() { }
        }

        /// <summary>
        /// Row 1: a trailing comment changes only the text, so the IL and the hash stay equal. Row
        /// 3: 1 + x loads its operands in the other order, so the hash differs though the result is
        /// the same.
        /// </summary>
        [Theory]
        [InlineData("return x + 1;", "return x + 1; // same IL, other text", true)]
        [InlineData("return x + 1;", "return x + 2;", false)]
        [InlineData("return x + 1;", "return 1 + x;", false)]
        public void AMethodHashChangesWhenItsILChanges(string firstBody, string secondBody, bool hashesAreEqual)
        {
            Assert.Equal(hashesAreEqual, hashMethod(firstBody) == hashMethod(secondBody));
        }

        private ulong hashMethod(string methodBody)
        {
            // Same assembly and type names each time, so only the method body differs.
            var assemblyFile = compile("Hashed", "public static class Hashed { public static int M(int x) {\n" + methodBody + "\n} }", _directory.GetDirectory(Guid.NewGuid().ToString("N")));
            var context = new CilContext();
            // The assembly is loaded and hashed inside one session, which is disposed after
            // hashing.
            using (context.CreateSession())
            {
                var assembly = CilAssembly.Load(assemblyFile, context);
                // Empty reference hashes and empty code file path hashes, the same for both calls,
                // so a difference in the result comes from the method.
                var hashGenerator = new CilMethodHashGenerator(assembly, new StaticReferenceAssemblyHashContainer(new Dictionary<string, Hash>()), _directory, ProgrammingLanguage.CSharp, false);
                return hashGenerator.HashMethod(findMethod(assembly, "Hashed", "M"), new HashGenerationContext {CodeFilePathHashesInWorkspace = new HashSet<ulong>()});
            }
        }

        /// <summary>
        /// Row 1: ToString calls a static method that calls itself. Row 2: ToString calls ToString
        /// on an enum and then increments a field.
        /// </summary>
        [Theory]
        [InlineData("static string Describe(int n) { return n == 0 ? \"leaf\" : Describe(n - 1); }\npublic override string ToString() { return Describe(Depth); }")]
        [InlineData("public override string ToString() { var text = Kind.ToString(); Depth++; return text; }")]
        public void AToStringThatRecursesOrChangesStateAfterAnEnumCallIsTakenToHaveSideEffects(string members)
        {
            // Runtime data inspection shows a value through its ToString only when the call has no
            // side effects.
            var assemblyFile = compile("SideEffects" + Guid.NewGuid().ToString("N"), "public enum Kind { Leaf, Branch }\npublic class Node { public int Depth; public Kind Kind;\n" + members + "\n}");
            // The build hands the session its references, so the enum's base type resolves.
            var context = new CilContext();
            using (context.CreateSession(new[] {FilePath.FromAbsolutePath(typeof(object).Assembly.Location)}))
                Assert.True(findMethod(CilAssembly.Load(assemblyFile, context), "Node", "ToString").HasPossibleSideEffects);
        }

        [Fact]
        public void EveryFixtureOfAnAssemblyMarkedIsolatedIsIsolated()
        {
            // The source declares its own IsolatedAttribute in the NCrunch.Framework namespace and
            // applies it to the assembly, so no framework reference is needed; Obsolete on First
            // is an unrelated attribute.
            var assemblyFile = compile("Isolated" + Guid.NewGuid().ToString("N"), "[assembly: NCrunch.Framework.Isolated]\nnamespace NCrunch.Framework { public class IsolatedAttribute : System.Attribute { } }\n[System.Obsolete] public class First { }\npublic class Second { }");
            var context = new CilContext();
            using (context.CreateSession())
            {
                var assembly = CilAssembly.Load(assemblyFile, context);
                var isolated = new IsolatedCrunchAttribute();
                // Assembly-level attribute data is extracted once, before any fixture is visited.
                foreach (var attribute in assembly.AssemblyCustomAttributes)
                    isolated.ExtractAssemblyLevelAttributeData(assembly, attribute, attribute.GetAttributeTypeId());

                // As the test factory goes through one test of each fixture (First carries an attribute,
                // Second none): fixture reset, type data, test reset.
                foreach (var fixture in assembly.Types)
                {
                    // Other types, such as the attribute class itself, are skipped.
                    if (fixture.Name != "First" && fixture.Name != "Second")
                        continue;
                    isolated.ResetForFixture(fixture);
                    foreach (var attribute in fixture.CustomAttributesWithInheritance)
                        isolated.ExtractTypeLevelAttributeData(attribute, attribute.GetAttributeTypeId());
                    isolated.ResetForTest(null);
                    // With the assembly-level attribute, each of the two fixtures gets its own
                    // tag, its name plus a dot: First. and Second.
                    Assert.Equal(fixture.Name + ".", isolated.IsolationTag);
                }
            }
        }

        [Fact]
        public void AGlobalJsonGivesTheRuntimeVersionUnderItsSdkSection()
        {
            var projectDirectory = _directory.GetDirectory("src");
            projectDirectory.EnsureExists();
            // global.json sits one level above src, lists src under projects and gives the version
            // inside its sdk section rather than as a top-level key.
            File.WriteAllText(_directory.GetFile("global.json").AbsolutePath, "{ \"projects\": [ \"src\" ], \"sdk\": { \"version\": \"1.0.0-rc1-update1\" } }");
            // GlobalJson is given src, not the folder that holds global.json, so it must look
            // above the project directory.
            Assert.Equal("1.0.0-rc1-update1", new GlobalJson(projectDirectory).RuntimeVersion);
        }

        [Fact]
        public void ANestedTypeExportedFromAnotherFileOfTheAssemblyResolvesFromThatFile()
        {
            // The compiler writes Outer as exported from the module file and Inner as nested in it.
            _directory.EnsureExists();
            var moduleFile = _directory.GetFile("Outer.netmodule");
            var assemblyFile = _directory.GetFile("MultiFile.dll");
            using (var provider = new CSharpCodeProvider())
            {
                // /target:module writes a netmodule, and /addmodule then builds an assembly whose
                // manifest refers to it.
                Assert.False(provider.CompileAssemblyFromSource(new CompilerParameters {OutputAssembly = moduleFile.AbsolutePath, CompilerOptions = "/target:module"}, "public class Outer { public class Inner { } }").Errors.HasErrors);
                Assert.False(provider.CompileAssemblyFromSource(new CompilerParameters {OutputAssembly = assemblyFile.AbsolutePath, CompilerOptions = "/addmodule:" + moduleFile.AbsolutePath}, "public class Main { }").Errors.HasErrors);
            }

            var context = new CilContext();
            using (context.CreateSession())
            {
                var assembly = CilAssembly.Load(assemblyFile, context);
                // Outer is in the global namespace, hence the empty namespace argument.
                var outer = assembly.GetTypeById(CilTypeIdGenerator.GenerateTypeId("", "Outer"));
                // Inner's id is generated from its declaring type's id, so the nested lookup has
                // to go through Outer.
                Assert.Equal("Inner", assembly.GetTypeById(CilTypeIdGenerator.GenerateTypeId(outer, "", "Inner")).Name.ToString());
            }
        }

        [Fact]
        public void ElementsOfOneMarkerAddedBetweenThoseOfAnotherAreAllFoundForThatMarker()
        {
            // Markers interleave: element 1 on marker 1, 2 on marker 2, then 3 on marker 1 again.
            // Both elements of marker 1 must come back, in the order added.
            var index = new IntElementIndex(3, 3);
            index.Add(1, 1);
            index.Add(2, 2);
            index.Add(3, 1);

            Assert.Equal(new[] { 1, 3 }, index.GetElementsForCoverageMarkerIndex(1));
        }

        /// <summary>
        /// Test subclass, shared with the serialization tests, that turns each int into a uint key
        /// by a plain cast and exposes AddElement through a public Add.
        /// </summary>
        internal class IntElementIndex : RdiElementIndex<int>
        {
            public IntElementIndex(int expectedElementCount, int totalLinesOfCode) : base(expectedElementCount, totalLinesOfCode, e => (uint)e)
            {
            }

            public void Add(int element, int coverageMarkerIndex) => AddElement(element, coverageMarkerIndex);
        }
    }
}
