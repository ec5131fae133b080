/*
 * Loads a built assembly through Mono.Cecil together with its symbol data, then either rewrites it
 * in place with coverage or performance instrumentation, or reads it to discover tests, extract
 * per-class method data, or compute a surface hash. The constructor loads the assembly once, and
 * every later call works on that shared `AssemblyDefinition` and its `CecilAssembly` wrapper.
 * `Instrument` mutates the loaded definition and writes it back over the original file path, so
 * reads made after it see the instrumented code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.CecilReflection;
using nCrunch.Compiler.OldStaticManipulation.Symbols;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Frameworks;
using nCrunch.TestExecution.Reflection;
using Mono.Cecil;

namespace nCrunch.Compiler.OldStaticManipulation
{
	public class BuiltAssembly : IBuiltAssembly
	{
		/// <summary>
		/// Loading happens eagerly here, so a missing or unreadable assembly fails at construction
		/// rather than on first use.
		/// </summary>
		public BuiltAssembly(FilePath builtAssemblyFilePath, IList<FilePath> adjustedAssemblyReferences, bool instrumentForPerformanceMeasurement, ComponentInstrumentationParameters instrumentationParameters)
		{
			this.instrumentationParameters = instrumentationParameters;
			this.instrumentForPerformanceMeasurement = instrumentForPerformanceMeasurement;
			this.adjustedAssemblyReferences = adjustedAssemblyReferences;
			this.builtAssemblyFilePath = builtAssemblyFilePath;
			this.customCecilAssemblyResolver = new CustomCecilAssemblyResolver(adjustedAssemblyReferences);
			// Maps each code file path string back to its workspace path, ignoring case; two code
			// file paths that differ only in case make `ToDictionary` throw.
			this.pdbDataStore = new PdbDataStore { DocumentFilePathMap = this.instrumentationParameters.CodeFilePathsByWorkspaceFilePath.ToDictionary(x => x.Value.ToString(), x => x.Key.ToString(), StringComparer.InvariantCultureIgnoreCase) };
			this.assemblyDefinition = customCecilAssemblyResolver.LoadAssembly(builtAssemblyFilePath, pdbDataStore);
			this.reflectedAssembly = new CecilAssembly(assemblyDefinition);

			// The clash flag is only set for .NET 4.0 modules being instrumented for performance
			// that also carry `AllowPartiallyTrustedCallersAttribute`; every other combination
			// leaves it false.
			SetAllowPartiallyTrustedCallers(assemblyDefinition.MainModule.Runtime == TargetRuntime.Net_4_0 && instrumentForPerformanceMeasurement && CalculateContainsAllowPartiallyTrustedCallersAssemblyAttribute());
		}

		public void CleanUp()
		{
		}

		public bool UseFastPdbWriter
		{
			get { return useFastPdbWriter; }
			set { useFastPdbWriter = value; }
		}

		public string Identity => assemblyDefinition.Name.FullName;

		public bool AllowPartiallyTrustedCallersAttributeClashExists => containsAllowPartiallyTrustedCallers;

		private void SetAllowPartiallyTrustedCallers(bool b)
		{
			containsAllowPartiallyTrustedCallers = b;
		}

		private bool CalculateContainsAllowPartiallyTrustedCallersAssemblyAttribute()
		{
			// Resolves each attribute type before comparing its full name, so this can fail if an
			// attribute's defining assembly cannot be resolved.
			return assemblyDefinition.CustomAttributes.Any(x => x.AttributeType.Resolve().FullName == "System.Security.AllowPartiallyTrustedCallersAttribute");
		}

		/// <summary>
		/// Builds the strategies, instruments every type, writes the assembly back to its own path,
		/// and optionally writes a separate pdb, returning what the instrumentor collected.
		/// </summary>
		public InstrumentationOutput Instrument(IInstrumentationFilter[] instrumentationFilters, PerfTracker perfTracker)
		{
			IInstrumentationImportMethodSet instrumentationMethods = instrumentationParameters.PlatformType.GetInstrumentationMethodsForFramework(customCecilAssemblyResolver, assemblyDefinition);

			IInstrumentationStrategy codeManipulationStrategy;
			IInstrumentationStrategy weavingStrategy;
			// Performance instrumentation is used only when no partially-trusted-callers clash was
			// detected; otherwise coverage-only instrumentation is used.
			if (instrumentForPerformanceMeasurement && !AllowPartiallyTrustedCallersAttributeClashExists)
			{
				codeManipulationStrategy = new PerformanceAnalysisInstrumentationStrategy(instrumentationMethods, instrumentationParameters.DetectStackOverflow);
				weavingStrategy = new CoverageOnlyInstrumentationStrategy(instrumentationMethods, instrumentationParameters.DetectStackOverflow);
			}
			else
			{
				// One coverage-only instance fills both strategy roles, so structural changes and
				// coverage markers come from the same object.
				var coverageOnlyStrategy = new CoverageOnlyInstrumentationStrategy(instrumentationMethods, instrumentationParameters.DetectStackOverflow);
				weavingStrategy = coverageOnlyStrategy;
				codeManipulationStrategy = coverageOnlyStrategy;
			}

			var instrumentor = new Instrumentor(
				assemblyDefinition, 
				reflectedAssembly, 
				instrumentationParameters.CodeFileIdsByFilePath,
				instrumentationParameters.InstrumentationDirectivesByCodeFileId, 
				instrumentationParameters.ProxyProcessIsActive, 
				instrumentationParameters.SourceLineMap, 
				instrumentationParameters.ComponentId, 
				codeManipulationStrategy, 
				weavingStrategy, 
				instrumentationFilters, 
				instrumentationParameters.InstrumentForClassCoverage, 
				instrumentationMethods);

			perfTracker.TrackActivity("Adding test coverage markers to assembly", instrumentor.InstrumentTypes);

			// Lets pending finalizers run before the assembly file is overwritten below.
			GC.WaitForPendingFinalizers();

			// The fast writer is created before the write so it can observe the module as it is
			// written; its data is saved afterwards.
			FastPdbWriter fastPdbWriter = null;
			if (UseFastPdbWriter)
				fastPdbWriter = new FastPdbWriter(assemblyDefinition.MainModule, pdbDataStore, new DataStreamWriter());

			perfTracker.TrackActivity("Writing pdb data to disk", () =>
			{
				// Overwrites the file the assembly was loaded from, retrying while the file is
				// briefly locked.
				PerformActionRetryingOnFileAccessError(() => assemblyDefinition.Write(builtAssemblyFilePath.AbsolutePath));
			});

			if (UseFastPdbWriter)
				SaveFastPdbWriterData(builtAssemblyFilePath, fastPdbWriter);

			return instrumentor.InstrumentationOutput;
		}

		/// <summary>
		/// Serialises the symbols into memory first, rewinds the stream, then replaces any existing
		/// `.pdb` beside the assembly.
		/// </summary>
		private void SaveFastPdbWriterData(FilePath builtAssemblyFilePath, FastPdbWriter pdbWriter)
		{
			using (var pdbStream = new PdbStream())
			{
				pdbWriter.WriteSymbolsToStream(pdbStream);

				var pdbFileName = builtAssemblyFilePath.ChangeExtension(".pdb");

				pdbStream.Position = 0;
				using (var outputStream = new FileStream(pdbFileName.AbsolutePath, FileMode.Create, FileAccess.Write, FileShare.None))
					StreamExtensions.CopyTo(pdbStream, outputStream);
			}
		}

		public string GenerateSurfaceHash()
		{
			var hashGenerator = new AssemblyHashGenerator();
			return hashGenerator.ComputeHashForAssembly(assemblyDefinition);
		}

		/// <summary>
		/// Retries only on `IOException` other than `FileNotFoundException`, forcing a collection
		/// and sleeping 1 ms between tries; with 5000 retries the action runs at most 5001 times
		/// before the last exception is rethrown.
		/// </summary>
		private void PerformActionRetryingOnFileAccessError(Action action)
		{
			bool retry;
			int retriesLeft = 5000;

			do
			{
				retry = false;

				try
				{
					action();
				}
				catch (IOException exception)
				{
					if (exception is FileNotFoundException || retriesLeft <= 0)
						throw;

					GC.Collect();

					System.Threading.Thread.Sleep(1);
					retry = true;
					retriesLeft--;
				}
			} while (retry);
		}

		/// <summary>
		/// Pairs each applicable framework with its first non-null discoverer and throws if a
		/// framework has none, so one unusable framework stops discovery for all of them.
		/// </summary>
		public TestFinderDiscoveryResult DiscoverTests(TestFrameworkDescription[] applicableTestFrameworks, ComponentUniqueName testComponentUniqueName)
		{
			var testFinder = new TestFinder();

			var testFinderDescribedFrameworks = new List<DescribedTestFrameworkDiscoverer>(applicableTestFrameworks.Length);

			foreach (var testFrameworkDescription in applicableTestFrameworks)
			{
				TestFrameworkDiscovererReference discovererReference = testFrameworkDescription.Discoverers.FirstOrDefault(x => x != null);
				if (discovererReference == null)
					throw new Exception("Cannot discover tests executed with " + testFrameworkDescription.FrameworkName + " because there is no available framework discoverer");

				testFinderDescribedFrameworks.Add(new DescribedTestFrameworkDiscoverer(testFrameworkDescription, discovererReference));
			}

			return testFinder.FindTestsForFrameworks(reflectedAssembly, builtAssemblyFilePath, adjustedAssemblyReferences.ToArray(), testFinderDescribedFrameworks.ToArray(), testComponentUniqueName, instrumentationParameters.PlatformType.PlatformType, null);
		}

		public AssemblyClassMethodData ExtractClassMethodData(TestFrameworkDescription[] applicableTestFrameworks, IDictionary<FilePath, MemberId> codeFileIDsByFilePath, bool hashMethods)
		{
			return ExtractClassMethodData(reflectedAssembly, codeFileIDsByFilePath, applicableTestFrameworks, hashMethods);
		}

		public CoverageReportStructure ExtractCoverageReportStructure()
		{
			return null;
		}

		/// <summary>
		/// Every class type, including nested ones, is passed through each distinct locator, which
		/// accumulate results into the shared `ClassMethodData`.
		/// </summary>
		private AssemblyClassMethodData ExtractClassMethodData(ReflectedAssembly assembly, IDictionary<FilePath, MemberId> codeFileIDsByFilePath, TestFrameworkDescription[] applicableTestFrameworks, bool hashMethods)
		{
			var classMethodData = new ClassMethodData();
			var documentIdsByFilePath = codeFileIDsByFilePath.ToDictionary(x => x.Key.ToString(), x => x.Value);

			// Locators are deduplicated by runtime type, so two frameworks returning the same
			// locator type contribute it only once.
			var classMethodDescriptionLocators = applicableTestFrameworks.Select(x => x as ITestFramework).Select(f => f.GetClassMethodDescriptionLocator(classMethodData, documentIdsByFilePath)).Distinct(new LambdaEqualityComparer<IClassMethodDescriptionLocator>(x => x.GetType())).ToList();

			if (hashMethods)
			{
				// When hashing is requested but no framework locator can hash bodies, the default
				// locator is added so method hashes are still produced.
				if (!classMethodDescriptionLocators.Any(l => l.SupportsBodyHash))
					classMethodDescriptionLocators.Add(new DefaultClassMethodDescriptionLocator(classMethodData, documentIdsByFilePath, new string[0]));
			}

			foreach (var type in assembly.GetFlattenedTypes().Where(t => t.TypeIsClass))
			{
				foreach (IClassMethodDescriptionLocator locator in classMethodDescriptionLocators)
					locator.ExtractClassMemberDataFromType(type, hashMethods);
			}

			return new AssemblyClassMethodData(classMethodData.ClassMethodsById, classMethodData.TotalHashOfAllIL.Value);
		}

		private FilePath builtAssemblyFilePath;
		private AssemblyDefinition assemblyDefinition;
		private ReflectedAssembly reflectedAssembly;
		private IList<FilePath> adjustedAssemblyReferences;
		private bool instrumentForPerformanceMeasurement;
		private PdbDataStore pdbDataStore;
		private ComponentInstrumentationParameters instrumentationParameters;
		private CustomCecilAssemblyResolver customCecilAssemblyResolver;
		private bool useFastPdbWriter;
		private bool containsAllowPartiallyTrustedCallers;
	}
}
