/*
 * Loads a compiled assembly into a CIL session and runs several passes over it: rewriting method
 * bodies with instrumentation concerns, discovering tests, extracting per-class and per-method
 * data with impact hashes, and producing a surface hash and a coverage report structure. The
 * constructor resolves metadata indexes (the CompilerGenerated attribute type reference, the
 * ThreadStatic attribute type and a hosting-permission reference) that later passes consult.
 * Instrument builds two ordered concern lists and walks every type and method, rewriting each body
 * through a replacement operation: first with the performance list, then again with the
 * coverage-only list if a concern asks for a simpler approach. The method-hash generator and
 * method-id provider are shared by instrumentation and data extraction, and CleanUp disposes the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CodedIndexTables;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.NewStaticManipulation.InstrumentationConcerns;
using nCrunch.TestExecution;
using nCrunch.TestExecution.Reflection;
using Enumerable = System.Linq.Enumerable;

namespace nCrunch.Compiler.NewStaticManipulation
{
	public class BuiltCilAssembly : IBuiltAssembly
	{
		/// <summary>
		/// Disposes the session that loaded the assembly; the loaded assembly and anything read
		/// from it belong to that session.
		/// </summary>
		public void CleanUp()
		{
			this._session.Dispose();
		}

		public CilAssembly Assembly
		{
			get
			{
				return this._assembly;
			}
		}

		/// <summary>
		/// Always null; the shown code never sets an identity.
		/// </summary>
		public string Identity
		{
			get
			{
				return null;
			}
		}

		private CilAssembly _assembly;

		private FilePath _builtAssemblyFilePath;

		private IList<FilePath> _adjustedAssemblyReferences;

		private ComponentInstrumentationParameters _instrumentationParameters;

		private ImportedNCrunchRuntimeAssembly _importedRuntimeAssembly;

		public bool AllowPartiallyTrustedCallersAttributeClashExists
		{
			get
			{
				return this._allowPartiallyTrustedCallersAttributeClashExists;
			}
		}

		/// <summary>
		/// Written once by the constructor; it combines with the performance request to decide
		/// _instrumentWithPerformanceTracking.
		/// </summary>
		private void SetAllowPartiallyTrustedCallersAttributeClashExists(bool value)
		{
			this._allowPartiallyTrustedCallersAttributeClashExists = value;
		}

		private bool _instrumentWithPerformanceTracking;

		private CilMethodHashGenerator _methodHashGenerator;

		private MethodReturnRewritePositions _methodReturnRewritePositions;

		private List<IInstrumentationConcern> _performanceConcerns;

		private List<IInstrumentationConcern> _coverageOnlyConcerns;

		/// <summary>
		/// Filters a concern list in place, keeping its order, so the concerns that remain run in
		/// the order they were added.
		/// </summary>
		private void RemoveInapplicableConcerns(List<IInstrumentationConcern> concerns)
		{
			for (int i = 0; i < concerns.Count; i++)
			{
				if (!concerns[i].CheckDoesApplyForAssembly(this._assembly))
				{
					concerns.RemoveAt(i);
					// RemoveAt shifts later items down, so the index steps back to test the item
					// that moved into slot i. For example, in [A,B,C] with A removed at i=0, i
					// becomes -1, the loop increments it to 0, and B is checked next instead of
					// being skipped.
					i -= 1;
				}
			}
		}

		/// <summary>
		/// Points at either _performanceConcerns or _coverageOnlyConcerns for the method being
		/// rewritten; InstrumentMethodBody compares it by reference to tell which path is running.
		/// </summary>
		private List<IInstrumentationConcern> _activeConcerns;

		/// <summary>
		/// Shared per-method state handed to every concern; InstrumentMethodBody resets it at the
		/// start of each pass.
		/// </summary>
		private MethodInstrumentationContext _methodContext;

		private MethodIdProvider _methodIdProvider;

		private ICilSequencePointIndex _sequencePointIndex;

		/// <summary>
		/// Row index of the CompilerGeneratedAttribute type reference, or null when the module does
		/// not reference that type, in which case no attribute is ever treated as
		/// compiler-generated.
		/// </summary>
		private uint? _compilerGeneratedAttributeTypeRefIndex;

		/// <summary>
		/// Filled lazily by HasCompilerGeneratedAttribute with the MemberRef index of the first
		/// matching constructor, so later checks compare one index instead of resolving every
		/// MemberRef.
		/// </summary>
		private uint? _compilerGeneratedAttributeConstructorIndex;

		/// <summary>
		/// Set from a TypeDef row when the module defines the type, otherwise from a TypeRef row,
		/// otherwise left null.
		/// </summary>
		private CilTypeDefOrRefIndex? _threadStaticAttributeTypeIndex;

		/// <summary>
		/// A single static context shared by every instance; each instance makes its own session
		/// from it.
		/// </summary>
		private static readonly CilContext s_context = new CilContext();

		private CilSession _session;

		private bool _allowPartiallyTrustedCallersAttributeClashExists;

		private FilePath _expectedForegroundBuildOutputPath;

		public BuiltCilAssembly(FilePath builtAssemblyFilePath, IList<FilePath> adjustedAssemblyReferences, bool instrumentForPerformanceMeasurement, ComponentInstrumentationParameters instrumentationParameters, FilePath expectedForegroundBuildOutputPath)
		{
			this._expectedForegroundBuildOutputPath = expectedForegroundBuildOutputPath;
			// The session is created from the adjusted references before the assembly is loaded,
			// because the load goes through that session.
			this._session = BuiltCilAssembly.s_context.CreateSession(adjustedAssemblyReferences);
			this._assembly = this._session.LoadAssembly(builtAssemblyFilePath, true);
			this._builtAssemblyFilePath = builtAssemblyFilePath;
			this._adjustedAssemblyReferences = adjustedAssemblyReferences;
			this._instrumentationParameters = instrumentationParameters;
			// The hash generator must exist before the method-id provider, which is built from it
			// on the next line.
			this._methodHashGenerator = new CilMethodHashGenerator(this._assembly, this._instrumentationParameters.ReferenceAssemblyHashContainer, this._instrumentationParameters.WorkspaceBasePath, this._instrumentationParameters.LoadOutput.Language, false);
			this._methodIdProvider = new MethodIdProvider(this._assembly, this._methodHashGenerator);
			// A clash is flagged only when performance measurement is requested, the metadata is
			// not the .NET v2 format, and the module has a type reference to System.Web's
			// AspNetHostingPermission. All three must hold.
			this.SetAllowPartiallyTrustedCallersAttributeClashExists(instrumentForPerformanceMeasurement && !this._assembly.Module.IsDotNetV2Metadata && this._assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("System.Web", "AspNetHostingPermission")).HasValue);
			// A clash turns performance tracking off. For example, with a performance request and
			// a detected clash this evaluates to false, so every method then uses the
			// coverage-only concerns.
			this._instrumentWithPerformanceTracking = (!this.AllowPartiallyTrustedCallersAttributeClashExists && instrumentForPerformanceMeasurement);
			this._compilerGeneratedAttributeTypeRefIndex = (this._assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "CompilerGeneratedAttribute"))?.TableRowIndex);
			ulong typeId = CilTypeIdGenerator.GenerateTypeId("System.ThreadStaticAttribute", "mscorlib");
			CilTypeDefinition typeById = default(CilTypeDefinition);
			if (this._assembly.Module.TypeDefTable.ContainsTypeWithId(typeId))
			{
				typeById = this._assembly.Module.TypeDefTable.GetTypeById(typeId);
				this._threadStaticAttributeTypeIndex = new CilTypeDefOrRefIndex?(new CilTypeDefOrRefIndex(typeById.TableRowIndex, CilTypeDefOrRefIndexType.TypeDef));
			}
			else
			{
				CilTypeReference? typeReferenceById = this._assembly.Module.TypeRefTable.GetTypeReferenceById(typeId);
				bool hasTypeReference = typeReferenceById != null;
				if (hasTypeReference)
				{
					this._threadStaticAttributeTypeIndex = new CilTypeDefOrRefIndex?(new CilTypeDefOrRefIndex(typeReferenceById.Value.TableRowIndex, CilTypeDefOrRefIndexType.TypeRef));
				}
			}
		}

		/// <summary>
		/// Builds the two concern lists, then manipulates every type definition through the
		/// output's build assembly and returns that output. Both lists hold the tail, optional
		/// class-coverage, mock and optional stack-overflow concerns in the same order; only the
		/// second slot differs (performance tracking or coverage only), as does the flag passed to
		/// the tail concern.
		/// </summary>
		public InstrumentationOutput Instrument(IInstrumentationFilter[] instrumentationFilters, PerfTracker perfTracker)
		{
			this._methodReturnRewritePositions = new MethodReturnRewritePositions();
			this._performanceConcerns = new List<IInstrumentationConcern>();
			this._performanceConcerns.Add(new TailInstrumentationConcern(true));
			bool instrumentForClassCoverage = this._instrumentationParameters.InstrumentForClassCoverage;
			if (instrumentForClassCoverage)
			{
				this._performanceConcerns.Add(new ClassCoverageInstrumentationConcern());
			}
			this._performanceConcerns.Add(new TypeMockInstrumentationConcern());
			this._performanceConcerns.Add(new PerformanceTrackingInstrumentationConcern());
			bool detectStackOverflow = this._instrumentationParameters.DetectStackOverflow;
			if (detectStackOverflow)
			{
				this._performanceConcerns.Add(new StackOverflowCheckingInstrumentationConcern());
			}
			// Concerns that report they do not apply to this assembly are dropped before any
			// method is visited, so per-instruction loops only call relevant ones.
			this.RemoveInapplicableConcerns(this._performanceConcerns);
			this._coverageOnlyConcerns = new List<IInstrumentationConcern>();
			this._coverageOnlyConcerns.Add(new TailInstrumentationConcern(false));
			bool instrumentForClassCoverage2 = this._instrumentationParameters.InstrumentForClassCoverage;
			if (instrumentForClassCoverage2)
			{
				this._coverageOnlyConcerns.Add(new ClassCoverageInstrumentationConcern());
			}
			this._coverageOnlyConcerns.Add(new TypeMockInstrumentationConcern());
			this._coverageOnlyConcerns.Add(new CoverageOnlyInstrumentationConcern());
			bool detectStackOverflow2 = this._instrumentationParameters.DetectStackOverflow;
			if (detectStackOverflow2)
			{
				this._coverageOnlyConcerns.Add(new StackOverflowCheckingInstrumentationConcern());
			}
			this.RemoveInapplicableConcerns(this._coverageOnlyConcerns);
			// The output is sized from the total count of source lines in the line map.
			InstrumentationOutput instrumentationOutput = new InstrumentationOutput(this._instrumentationParameters.SourceLineMap.CountOfAllLines);
			// Null when the module has no symbols data source; each method then indexes its
			// sequence points against null.
			this._sequencePointIndex = this._assembly.Module.SymbolsDataSource?.CreateSequencePointIndex();
			perfTracker.TrackActivity("instrument-assembly", delegate
			{
				foreach (CilTypeDefinition type in this._assembly.Types)
				{
					CilManipulationOperation operation = instrumentationOutput.BuildAssembly.StartManipulatingTypeDef(type.TableRowIndex);
					this.InstrumentType(type, operation, instrumentationFilters);
				}
			});
			return instrumentationOutput;
		}

		/// <summary>
		/// Reports whether the attribute list from getAttributes includes a
		/// CompilerGeneratedAttribute constructor. The list is fetched lazily through the delegate
		/// and only when a match is possible.
		/// </summary>
		private bool HasCompilerGeneratedAttribute(Func<CilCustomAttributeEnumerable> getAttributes)
		{
			bool result;
			// Once a constructor index is cached, only MemberRef attributes with exactly that
			// index match; attributes using a different constructor reference are not recognised
			// by this branch.
			if (this._compilerGeneratedAttributeConstructorIndex != null)
			{
				CilCustomAttributeEnumerable caEnumerable = getAttributes();
				foreach (CilCustomAttribute customAttribute in caEnumerable)
				{
					CilCustomAttributeTypeCodedIndex typeConstructor = customAttribute.TypeConstructor;
					bool isMatch = typeConstructor.ParentType == CilCustomAttributeTypeType.MemberRef && typeConstructor.TableIndex == this._compilerGeneratedAttributeConstructorIndex.Value;
					if (isMatch)
					{
						result = true;
						return result;
					}
				}
			}
			else
			{
				bool noTypeReference = this._compilerGeneratedAttributeTypeRefIndex == null;
				if (!noTypeReference)
				{
					CilCustomAttributeEnumerable caEnumerable = getAttributes();
					foreach (CilCustomAttribute customAttribute2 in caEnumerable)
					{
						CilCustomAttributeTypeCodedIndex typeConstructor2 = customAttribute2.TypeConstructor;
						bool isMemberRef = typeConstructor2.ParentType == CilCustomAttributeTypeType.MemberRef;
						if (isMemberRef)
						{
							// Resolves the constructor's MemberRef row to its parent and accepts
							// it only when the parent is the CompilerGeneratedAttribute TypeRef
							// row found in the constructor.
							CilMemberRefParentIndex referencedType = this._assembly.Module.MemberRefTable.GetRowByIndex(typeConstructor2.TableIndex).ReferencedType;
							bool isMatch = referencedType.ParentType == CilMemberRefParentType.TypeRef && referencedType.TableIndex == this._compilerGeneratedAttributeTypeRefIndex.Value;
							if (isMatch)
							{
								// Caching here switches later calls to the cheaper branch above.
								this._compilerGeneratedAttributeConstructorIndex = new uint?(typeConstructor2.TableIndex);
								result = true;
								return result;
							}
						}
					}
				}
			}
			result = false;
			return result;
		}

		/// <summary>
		/// Rewrites every eligible method of one type, reusing the same manipulation operation for
		/// all of them.
		/// </summary>
		private void InstrumentType(CilTypeDefinition type, CilManipulationOperation operation, IInstrumentationFilter[] instrumentationFilters)
		{
			// The private-implementation-details type and compiler-generated types are left
			// unchanged, along with all their methods.
			bool skipType = type.Name == "<PrivateImplementationDetails>" || this.HasCompilerGeneratedAttribute(() => type.CustomAttributes);
			if (!skipType)
			{
				this._methodContext.Type = type;
				foreach (CilMethodDefinition cilMethodDefinition in type.Methods)
				{
					bool useFullInstrumentation;
					try
					{
						bool notInstrumentable = !this.ShouldInstrumentMethod(cilMethodDefinition);
						if (!notInstrumentable)
						{
							bool rejectedByFilter = false;
							// Any one filter rejecting the method is enough to skip it; the rest
							// of the filters are not consulted.
							foreach (IInstrumentationFilter instrumentationFilter in instrumentationFilters)
							{
								bool cannotInstrument = !instrumentationFilter.CheckIfMethodCanBeInstrumented(this._assembly, cilMethodDefinition);
								if (cannotInstrument)
								{
									rejectedByFilter = true;
									break;
								}
							}
							bool skipMethod = rejectedByFilter;
							if (!skipMethod)
							{
								useFullInstrumentation = this._instrumentWithPerformanceTracking;
								bool isInstanceConstructor = cilMethodDefinition.IsInstanceConstructor;
								// Full instrumentation is turned off for instance constructors of
								// generic types in .NET v2 metadata modules; the thread-static
								// check is then not made.
								bool isGenericV2Constructor = useFullInstrumentation && this._assembly.Module.IsDotNetV2Metadata && type.HasGenericParameters && isInstanceConstructor;
								if (isGenericV2Constructor)
								{
									useFullInstrumentation = false;
								}
								else
								{
									bool hasThreadStaticAttributeType = this._threadStaticAttributeTypeIndex != null;
									if (hasThreadStaticAttributeType)
									{
										CilMethodSignature signature = cilMethodDefinition.Signature;
										Cil.CecilCode.ElementType signatureType = signature.ReturnType.SignatureType;
										// Only a return type whose signature starts with a
										// required custom modifier is checked further.
										bool hasRequiredModifier = signatureType == Cil.CecilCode.ElementType.CModReqD;
										if (hasRequiredModifier)
										{
											signature = cilMethodDefinition.Signature;
											CilTypeSignature returnType = signature.ReturnType;
											// When the modifier's table index equals the
											// ThreadStatic attribute type index, the method falls
											// back to coverage-only concerns.
											bool isThreadStaticModifier = returnType.GetModifierTableIndex() == this._threadStaticAttributeTypeIndex.Value;
											if (isThreadStaticModifier)
											{
												useFullInstrumentation = false;
											}
										}
									}
								}
								this._activeConcerns = (useFullInstrumentation ? this._performanceConcerns : this._coverageOnlyConcerns);
								CilMethodBody body = cilMethodDefinition.Body;
								// InstrumentMethodBody returns true only after switching
								// _activeConcerns to the coverage-only list, so this loop runs at
								// most twice: once with performance concerns and once
								// coverage-only. A second request for the simpler path throws
								// instead of returning true.
								while (this.InstrumentMethodBody(operation, cilMethodDefinition, type, body, isInstanceConstructor))
								{
								}
							}
						}
					}
					catch (Exception ex)
					{
						// Wraps any failure with the method's name so the failing method can be
						// found; the inner exception's full text is added to the message.
						throw new Exception("An unexpected error occurred while processing the method '" + cilMethodDefinition.ToString() + "'.  Inner exception:" + ((ex != null) ? ex.ToString() : null));
					}
				}
			}
		}

		/// <summary>
		/// Rewrites one method body into a replacement and returns true only when the caller must
		/// retry with the coverage-only concerns. Concerns are called in phases: begin, initial
		/// instructions, per-instruction, finalise, then complete, each phase over the whole active
		/// list in order.
		/// </summary>
		private bool InstrumentMethodBody(CilManipulationOperation operation, CilMethodDefinition method, CilTypeDefinition type, CilMethodBody body, bool isInstanceConstructor)
		{
			this._methodContext.Reset();
			this._methodContext.Method = method;
			this._methodContext.ReplacementOperation = operation.ReplaceMethodBody(method.TableRowIndex);
			this._methodContext.SequencePointIndex = method.IndexSequencePoints(this._sequencePointIndex);
			this._methodContext.IsInstanceConstructor = isInstanceConstructor;
			bool hasNoSequencePoints = this._methodContext.SequencePointIndex == null;
			// Without sequence points, the method is rolled back to its original body with symbols
			// copied, unless it is an instance constructor and class coverage is on.
			if (hasNoSequencePoints)
			{
				bool notClassCoverageConstructor = !this._instrumentationParameters.InstrumentForClassCoverage || !isInstanceConstructor;
				if (notClassCoverageConstructor)
				{
					this._methodContext.ReplacementOperation.CopyMethodSymbols();
					this._methodContext.ReplacementOperation.Rollback();
					return false;
				}
			}
			this._methodContext.ClassMethodId = this._methodIdProvider.GetMethodId(method, type, false);
			int concernIndex;
			for (concernIndex = 0; concernIndex < this._activeConcerns.Count; concernIndex++)
			{
				this._activeConcerns[concernIndex].BeginMethodInstrumentation(this._methodContext);
			}
			for (concernIndex = 0; concernIndex < this._activeConcerns.Count; concernIndex++)
			{
				this._activeConcerns[concernIndex].AddInitialInstructions(this._methodContext);
			}
			bool skipRestOfMethod = false;
			foreach (CilInstruction cilInstruction in body)
			{
				this._methodContext.CurrentInstruction = cilInstruction;
				this._methodContext.CurrentInstructionCode = cilInstruction.OpCode.Code;
				bool copyInstruction = true;
				// Target offset before any concern emits code for this instruction; it is used
				// with the mapped offset so branches and handlers that targeted the original
				// instruction can be redirected.
				uint currentTargetOffset = this._methodContext.ReplacementOperation.CurrentTargetOffset;
				bool instrumentInstruction = !skipRestOfMethod;
				if (instrumentInstruction)
				{
					for (int i = 0; i < this._activeConcerns.Count; i++)
					{
						InstructionInstrumentationResult instructionInstrumentationResult = this._activeConcerns[i].InstrumentCurrentInstruction();
						// Every concern is asked in list order, except that CannotInstrument and
						// UseSimplerApproach return at once. InstructionReplaced stops the
						// original instruction being copied, and SkipRestOfMethod stops concerns
						// being consulted for later instructions.
						if (instructionInstrumentationResult != InstructionInstrumentationResult.UseSimplerApproach)
						{
							if (instructionInstrumentationResult != InstructionInstrumentationResult.InstructionReplaced)
							{
								if (instructionInstrumentationResult != InstructionInstrumentationResult.SkipRestOfMethod)
								{
									if (instructionInstrumentationResult == InstructionInstrumentationResult.CannotInstrument)
									{
										// A concern that cannot handle the method restores the
										// original body with its symbols, and the caller does not
										// retry.
										this._methodContext.ReplacementOperation.CopyMethodSymbols();
										this._methodContext.ReplacementOperation.Rollback();
										return false;
									}
								}
								else
								{
									skipRestOfMethod = true;
								}
							}
							else
							{
								copyInstruction = false;
							}
						}
						else
						{
							bool alreadyUsingSimplerApproach = this._activeConcerns == this._coverageOnlyConcerns;
							if (alreadyUsingSimplerApproach)
							{
								throw new Exception("An instrumentation concern reported a failure, but implements the simpler instrumentation concern path, which implies no source level instrumentation at all, just perf counting with no try/catch, and we should probably quit in this case.");
							}
							// The partial rewrite is rolled back and the coverage-only list is
							// installed, so the caller's loop rewrites the method again from
							// scratch.
							this._methodContext.ReplacementOperation.Rollback();
							this._activeConcerns = this._coverageOnlyConcerns;
							return true;
						}
					}
				}
				uint mappedTargetOffset;
				// A concern may name the offset where the replaced instruction now starts; it is
				// used once and then cleared so it cannot leak into the next instruction.
				bool hasReplacedInstructionOffset = this._methodContext.ReplacedInstructionOffset != null;
				if (hasReplacedInstructionOffset)
				{
					mappedTargetOffset = this._methodContext.ReplacedInstructionOffset.Value;
					this._methodContext.ReplacedInstructionOffset = null;
				}
				else
				{
					mappedTargetOffset = this._methodContext.ReplacementOperation.CurrentTargetOffset;
				}
				if (copyInstruction)
				{
					// Copied short-form instructions are widened, because inserted code can push
					// their targets out of short range. This is not done once the rest of the
					// method is being copied unchanged.
					bool convertToLongForm = cilInstruction.OpCode.NeedsConversionToLongForm && !skipRestOfMethod;
					if (convertToLongForm)
					{
						this._methodContext.ReplacementOperation.AppendLongFormConvertedInstruction(cilInstruction);
					}
					else
					{
						this._methodContext.ReplacementOperation.AppendCopiedInstruction(cilInstruction);
					}
				}
				this._methodContext.ReplacementOperation.MapInstructionFromSourceBufferToTargetOffset(cilInstruction.Address.Offset, currentTargetOffset, mappedTargetOffset);
			}
			for (concernIndex = 0; concernIndex < this._activeConcerns.Count; concernIndex++)
			{
				this._activeConcerns[concernIndex].FinaliseMethod();
			}
			// The method size is fixed after finalisation, so code appended by FinaliseMethod is
			// included before exception handlers are copied relative to the end offset of the
			// method code.
			this._methodContext.ReplacementOperation.SetTargetMethodSize();
			bool hasExceptionHandlers = body.HasExceptionHandlers;
			if (hasExceptionHandlers)
			{
				foreach (CilExceptionHandler handler in body.ExceptionHandlers)
				{
					this._methodContext.ReplacementOperation.AddCopiedExceptionHandler(handler, this._methodContext.MethodCodeEndOffset);
				}
			}
			// The declared max stack is the largest minimum any active concern needs. For example,
			// concerns needing 3 and 5 give 5; with no concerns it stays 0.
			ushort maxStackSize = 0;
			for (concernIndex = 0; concernIndex < this._activeConcerns.Count; concernIndex++)
			{
				this._activeConcerns[concernIndex].CompleteMethodInstrumentation();
				ushort minimumStackSizeNeeded = this._activeConcerns[concernIndex].MinimumStackSizeNeeded;
				bool isLarger = minimumStackSizeNeeded > maxStackSize;
				if (isLarger)
				{
					maxStackSize = minimumStackSizeNeeded;
				}
			}
			this._methodContext.ReplacementOperation.Complete(maxStackSize);
			return false;
		}

		/// <summary>
		/// A method is instrumented only if it has a body and neither it nor its property's
		/// attributes include CompilerGeneratedAttribute. With the proxy process active, methods
		/// whose names start with the runner prefix are also excluded.
		/// </summary>
		private bool ShouldInstrumentMethod(CilMethodDefinition method)
		{
			bool proxyProcessIsActive = this._instrumentationParameters.ProxyProcessIsActive;
			if (proxyProcessIsActive)
			{
				bool isRunnerMethod = method.Name.StartsWith("__nCrunchRunner");
				if (isRunnerMethod)
				{
					return false;
				}
			}
			bool hasNoBody = !method.HasBody;
			bool result;
			if (hasNoBody)
			{
				result = false;
			}
			else
			{
				bool isCompilerGenerated = this.HasCompilerGeneratedAttribute(() => method.CustomAttributes);
				if (isCompilerGenerated)
				{
					result = false;
				}
				else
				{
					CilCustomAttributeEnumerable? propertyCustomAttributes = method.PropertyCustomAttributes;
					// Property attributes are checked only when the method belongs to a property,
					// which covers accessors whose own attributes carry no marker.
					bool propertyIsCompilerGenerated = propertyCustomAttributes != null && this.HasCompilerGeneratedAttribute(() => propertyCustomAttributes.GetValueOrDefault());
					if (propertyIsCompilerGenerated)
					{
						result = false;
					}
					else
					{
						result = true;
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Hashes the loaded assembly with a default-valued generator and returns the hash as a
		/// string.
		/// </summary>
		public string GenerateSurfaceHash()
		{
			AssemblySurfaceHashGenerator assemblySurfaceHashGenerator = default(AssemblySurfaceHashGenerator);
			return assemblySurfaceHashGenerator.ComputeHashForAssembly(this._assembly).ToString();
		}

		/// <summary>
		/// Builds one described discoverer per applicable framework, in order, and hands them with
		/// the built path and references to the test finder.
		/// </summary>
		public TestFinderDiscoveryResult DiscoverTests(TestFrameworkDescription[] applicableTestFrameworks, ComponentUniqueName testComponentUniqueName)
		{
			WrappedCilAssembly assembly = new WrappedCilAssembly(this._assembly);
			TestFinder testFinder = new TestFinder();
			List<DescribedTestFrameworkDiscoverer> list = new List<DescribedTestFrameworkDiscoverer>(applicableTestFrameworks.Length);
			foreach (TestFrameworkDescription testFrameworkDescription in applicableTestFrameworks)
			{
				// Each framework must provide a discoverer targeting "Any"; a framework without
				// one makes the whole call throw.
				TestFrameworkDiscovererReference testFrameworkDiscovererReference = Enumerable.FirstOrDefault<TestFrameworkDiscovererReference>(testFrameworkDescription.Discoverers, (TestFrameworkDiscovererReference d) => d.TargetFramework == "Any");
				bool noDiscoverer = testFrameworkDiscovererReference == null;
				if (noDiscoverer)
				{
					throw new Exception("Framework " + testFrameworkDescription.FrameworkName + " doesn't have an 'Any' discoverer.");
				}
				list.Add(new DescribedTestFrameworkDiscoverer(testFrameworkDescription, testFrameworkDiscovererReference));
			}
			return testFinder.FindTestsForFrameworks(assembly, this._builtAssemblyFilePath, Enumerable.ToArray<FilePath>(this._adjustedAssemblyReferences), list.ToArray(), testComponentUniqueName, this._instrumentationParameters.PlatformType.PlatformType, null);
		}

		/// <summary>
		/// Returns an empty result when there are no applicable frameworks and impact hashes are
		/// not wanted. Otherwise it runs each framework's class-method finder, then computes a
		/// per-type hash and records method and class entries.
		/// </summary>
		public AssemblyClassMethodData ExtractClassMethodData(TestFrameworkDescription[] applicableTestFrameworks, IDictionary<FilePath, MemberId> codeFileIDsByForegroundFilePath, bool storeImpactHashes)
		{
			ClassMethodData classMethodData = new ClassMethodData();
			ulong[] distinctClassOrMethodAttributeTypeIds = new ulong[0];
			bool extractData = applicableTestFrameworks.Length != 0 || storeImpactHashes;
			if (extractData)
			{
				// Gathers the attribute type ids of all frameworks without removing duplicates;
				// the break in the matching loop below keeps a repeated id from hashing an
				// attribute twice.
				distinctClassOrMethodAttributeTypeIds = Enumerable.ToArray<ulong>(Enumerable.SelectMany<TestFrameworkDescription, ulong>(applicableTestFrameworks, (TestFrameworkDescription fr) => fr.ClassOrMethodAttributeTypeIds));
				// Re-keyed by absolute path, compared case-insensitively, so document names read
				// from symbols can be looked up directly.
				Dictionary<string, MemberId> dictionary = new Dictionary<string, MemberId>(codeFileIDsByForegroundFilePath.Count, StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<FilePath, MemberId> keyValuePair in codeFileIDsByForegroundFilePath)
				{
					dictionary[keyValuePair.Key.AbsolutePath] = keyValuePair.Value;
				}
				foreach (TestFrameworkDescription testFrameworkDescription in applicableTestFrameworks)
				{
					ModuleTypeReference classMethodFinder = testFrameworkDescription.ClassMethodFinder;
					bool hasClassMethodFinder = classMethodFinder != null;
					if (hasClassMethodFinder)
					{
						// The finder type is created by reflection with its parameterless
						// constructor and must implement IClassMethodDescriptionFinder, or the
						// cast throws.
						IClassMethodDescriptionFinder classMethodDescriptionFinder = (IClassMethodDescriptionFinder)Activator.CreateInstance(classMethodFinder.ResolvedType);
						classMethodDescriptionFinder.ExtractClassMethodDescriptionsForAssembly(classMethodData, dictionary, this._assembly, storeImpactHashes);
					}
				}
				foreach (CilTypeDefinition cilTypeDefinition in this._assembly.Types)
				{
					try
					{
						// A fresh hash per type, so one type's hash does not carry into the next.
						FNV64 fnv = new FNV64(2166136261UL);
						if (storeImpactHashes)
						{
							this._methodHashGenerator.HashType(ref fnv, cilTypeDefinition);
						}
						// Only method attributes whose type id belongs to an applicable framework
						// go into the type hash, so changing such an attribute changes the hash of
						// every method in the type.
						foreach (CilMethodDefinition cilMethodDefinition in cilTypeDefinition.MethodsWithNonRepeatingInheritance)
						{
							foreach (CilCustomAttribute cilCustomAttribute in cilMethodDefinition.CustomAttributes)
							{
								ulong attributeTypeId = cilCustomAttribute.GetAttributeTypeId();
								for (int i = 0; i < distinctClassOrMethodAttributeTypeIds.Length; i++)
								{
									bool isDifferentType = attributeTypeId != distinctClassOrMethodAttributeTypeIds[i];
									if (!isDifferentType)
									{
										this._methodHashGenerator.HashCustomAttribute(ref fnv, cilCustomAttribute);
										break;
									}
								}
							}
						}
						// Every method sees the same finished type hash; ExtractMethodData copies
						// it before adding method IL, so the ref argument is not changed.
						foreach (CilMethodDefinition cilMethodDefinition2 in cilTypeDefinition.MethodsWithNonRepeatingInheritance)
						{
							this.ExtractMethodData(storeImpactHashes, classMethodData, dictionary, cilTypeDefinition, ref fnv, cilMethodDefinition2);
						}
					}
					catch (Exception ex)
					{
						// Wraps failures with the type name in a type-hash exception.
						throw new CilTypeHashException("An unexpected error occurred while processing the type '" + cilTypeDefinition.ToString() + "'.  Inner exception:" + ex.ToString());
					}
				}
			}
			return new AssemblyClassMethodData(classMethodData.ClassMethodsById, classMethodData.TotalHashOfAllIL.Value);
		}

		/// <summary>
		/// Records a method entry and, if missing, a class entry for a method with a body whose
		/// first relevant sequence point lies in a known code file. Methods failing any of these
		/// checks are skipped silently.
		/// </summary>
		private void ExtractMethodData(bool storeImpactHashes, ClassMethodData classMethodData, Dictionary<string, MemberId> codeFileIdsByPath, CilTypeDefinition type, ref FNV64 typeHash, CilMethodDefinition method)
		{
			bool hasBody = method.HasBody;
			if (hasBody)
			{
				// For async methods the resolved target body supplies the sequence point, so the
				// location comes from the code that holds the method's statements.
				CilMethodDefinition cilMethodDefinition = method.TryResolveASyncTarget() ?? method;
				ICilSequencePointHandler sequencePointHandler = method.Module.SequencePointHandler;
				CilSequencePoint? cilSequencePoint = sequencePointHandler?.GetFirstRelevantSequencePoint(cilMethodDefinition.Body, cilMethodDefinition.TableRowIndex);
				bool hasSequencePoint = cilSequencePoint != null;
				if (hasSequencePoint)
				{
					string text = sequencePointHandler.ReadDocumentName(cilSequencePoint.Value.DocumentId);
					bool noDocumentName = text == null;
					if (!noDocumentName)
					{
						MemberId memberId;
						bool isKnownCodeFile = codeFileIdsByPath.TryGetValue(text, out memberId);
						if (isKnownCodeFile)
						{
							// A method counts as inherited when its declaring type differs from
							// the type being walked. Inherited methods get hash 0 and are not
							// added to the total IL hash.
							bool isInherited = method.ResolveDeclaringType().GetId() != type.GetId();
							bool isCompilerGenerated = method.Name.IsCompilerGenerated;
							ulong methodHash;
							bool hashMethod = storeImpactHashes && !isInherited;
							if (hashMethod)
							{
								ulong ilHash = this._methodHashGenerator.HashMethod(method, 10);
								FNV64 fnv = typeHash;
								// The method hash is the type hash extended with the method's IL
								// hash, and that value is also folded into the assembly-wide
								// total.
								fnv.AddToHash(ilHash);
								classMethodData.TotalHashOfAllIL.AddToHash(fnv.Value);
								methodHash = fnv.Value;
							}
							else
							{
								methodHash = 0UL;
							}
							ulong methodId = this._methodIdProvider.GetMethodId(method, type, isInherited);
							ulong id = type.GetId();
							TransientClassMethodIdentifier transientClassMethodIdentifier = new TransientClassMethodIdentifier(method.Module.IdentityHash, method.MetadataToken.Token);
							Dictionary<ulong, ClassMethodDescription> classMethodsById = classMethodData.ClassMethodsById;
							ulong key = methodId;
							ClassMethodDescription value = new ClassMethodDescription(memberId, (int)cilSequencePoint.Value.StartLine, methodHash, id, transientClassMethodIdentifier, false, isInherited, isCompilerGenerated, method.IsOverridingMethod, method.IsConstructor);
							// An existing entry with the same method id is overwritten.
							classMethodsById[key] = value;
							// The class entry is keyed by the type id and added only once per
							// type, using the file, start line, hash and flags of the first method
							// that reaches here. Its class flag is set and its constructor flag is
							// false.
							bool classNotRecorded = !classMethodData.ClassMethodsById.ContainsKey(id);
							if (classNotRecorded)
							{
								Dictionary<ulong, ClassMethodDescription> classMethodsById2 = classMethodData.ClassMethodsById;
								ulong key2 = id;
								ClassMethodDescription value2 = new ClassMethodDescription(memberId, (int)cilSequencePoint.Value.StartLine, methodHash, id, transientClassMethodIdentifier, true, isInherited, isCompilerGenerated, method.IsOverridingMethod, false);
								classMethodsById2[key2] = value2;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the coverage report structure from the assembly, the workspace-to-code-file path
		/// map and the directory of the expected foreground build output.
		/// </summary>
		public CoverageReportStructure ExtractCoverageReportStructure()
		{
			return CoverageReportStructure.FromAssembly(this.Assembly, this._instrumentationParameters.CodeFilePathsByWorkspaceFilePath, this._expectedForegroundBuildOutputPath.Directory);
		}
	}
}
