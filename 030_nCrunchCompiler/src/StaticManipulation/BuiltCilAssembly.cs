/*
 * Loads a built assembly into a CIL session and rewrites its method bodies to add coverage,
 * performance tracking and runtime data inspection (RDI) instrumentation. It also extracts static
 * data from the same loaded assembly: a surface hash, discovered tests, per-method descriptions
 * with impact hashes, coverage report structure and ToString handling strategies. The constructor
 * creates the session, seeds the assembly's id generation from the component unique name and
 * resolves type references that later checks depend on. Instrument builds two ordered concern
 * lists, a full one and a simplified one, then walks every type and method. One shared
 * MethodInstrumentationContext carries per-method state between the concerns and the sequence
 * point handling. CleanUp disposes the session and belongs after all other use of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.Common.IO;
using nCrunch.Common.ModuleManagement;
using nCrunch.Common.PerformanceTracking;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.CustomAttributes;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.ReflectionWrapper;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.InlineDirectives;
using nCrunch.TestExecution;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Compiler.StaticManipulation.InstrumentationConcerns;
using nCrunch.TestExecution.Reflection;
using ElementType = nCrunch.Compiler.Cil.CecilCode.ElementType;

namespace nCrunch.Compiler.StaticManipulation
{
    public class BuiltCilAssembly : IBuiltAssembly
    {
        /// <summary>
        /// Static, so every instance shares one context; each instance gets its own session from it
        /// in the constructor.
        /// </summary>
        private static readonly CilContext _context = new CilContext();
        private CilAssembly _assembly;
        private FilePath _builtAssemblyFilePath;
        private IList<FilePath> _adjustedAssemblyReferences;
        private ComponentInstrumentationParameters _instrumentationParameters;
        private ImportedNCrunchRuntimeAssembly _importedRuntimeAssembly;
        private bool _instrumentForPerformanceMeasurement;
        private CilMethodHashGenerator _hashGenerator;
        /// <summary>
        /// Created fresh at the start of each Instrument call and handed to the concerns through
        /// the method context.
        /// </summary>
        private MethodReturnRewritePositions _methodReturnRewritePositions;

        /// <summary>
        /// The full concern list, used for methods that get performance measurement; the simplified
        /// list below is the fallback, and the active list always refers to one of these two
        /// instances so that instrumentMethod can detect by reference that it is already on the
        /// fallback.
        /// </summary>
        private List<IInstrumentationConcern> _complexInstrumentationConcerns;
        private List<IInstrumentationConcern> _simplifiedInstrumentationConcerns;
        private List<IInstrumentationConcern> _activeConcerns;
        /// <summary>
        /// A single context object reused for every method; instrumentMethod resets it before each
        /// attempt, so nothing in it may be relied on across methods except fields set per type or
        /// per Instrument call.
        /// </summary>
        private MethodInstrumentationContext _methodContext;

        private MethodIdProvider _methodIdCache;
        private ICilSequencePointIndex _sequencePointIndex;
        /// <summary>
        /// Row index of the TypeRef for ExcludeFromCodeCoverageAttribute, set in the constructor
        /// only when the assembly references that type.
        /// </summary>
        private uint? _excludeFromCodeCoverageAttributeTableRowIndex;
        /// <summary>
        /// Starts null and is filled by checkIfExcludeFromCodeCoverageAttributeIsImplemented the
        /// first time a MemberRef constructor of the attribute type is found; from then on
        /// attributes are compared against this row directly.
        /// </summary>
        private uint? _excludeFromCodeCoverageAttributeConstructorTableRowIndex;
        /// <summary>
        /// Left null when the assembly neither defines nor references IsExternalInit, which
        /// switches off the init-accessor check in instrumentType.
        /// </summary>
        private ulong? _isExternalInitTypeId;

        private CilSession _session;
        private FilePath _expectedForegroundBuildOutputPath;
        /// <summary>
        /// Partial method id built from the name ToString and a string return type;
        /// indexTypeHandlingStrategiesForType combines it with a type id to look up that type's own
        /// ToString.
        /// </summary>
        private static readonly ulong _toStringMethodPartialId = CilMethodDefinition.GetMethodPartialId("ToString", ElementType.String);
        private HashGenerationContext _hashGenerationContext;

        public BuiltCilAssembly(FilePath builtAssemblyFilePath, IList<FilePath> adjustedAssemblyReferences, bool instrumentForPerformanceMeasurement, ComponentInstrumentationParameters instrumentationParameters, FilePath expectedForegroundBuildOutputPath)
        {
            _expectedForegroundBuildOutputPath = expectedForegroundBuildOutputPath;
            // The session is created from the adjusted reference list so that the built assembly's
            // references resolve against those paths.
            _session = _context.CreateSession(adjustedAssemblyReferences);
            _assembly = _session.LoadAssembly(builtAssemblyFilePath, true);
            // The id seed starts from a fixed value and then absorbs the component unique name, so
            // two components loading equal assemblies still get different generated ids.
            var seedHash = new FNV64(2166136261ul);
            var componentUniqueName = instrumentationParameters.ComponentUniqueName;
            componentUniqueName.AddToHash(ref seedHash);
            _assembly.IdSeed = seedHash.Value;
            _builtAssemblyFilePath = builtAssemblyFilePath;
            _adjustedAssemblyReferences = adjustedAssemblyReferences;
            _instrumentationParameters = instrumentationParameters;
            _hashGenerator = new CilMethodHashGenerator(_assembly, _instrumentationParameters.ReferenceAssemblyHashContainer, _instrumentationParameters.WorkspaceBasePath, _instrumentationParameters.LoadOutput.Language, false);
            _methodIdCache = new MethodIdProvider(_assembly, _hashGenerator);

            // A clash is reported only when performance measurement was requested, the metadata is
            // not .NET v2, and the module holds a TypeRef to
            // System.Security.AllowPartiallyTrustedCallersAttribute.
            AllowPartiallyTrustedCallersAttributeClashExists = instrumentForPerformanceMeasurement && !_assembly.Module.IsDotNetV2Metadata && _assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("System.Security", "AllowPartiallyTrustedCallersAttribute")).HasValue;
            // Whenever that clash exists, performance measurement is switched off for the whole
            // assembly regardless of the request.
            _instrumentForPerformanceMeasurement = !AllowPartiallyTrustedCallersAttributeClashExists & instrumentForPerformanceMeasurement;
            // The null-conditional yields null when the attribute type is not referenced, which
            // makes every exclusion check return false.
            _excludeFromCodeCoverageAttributeTableRowIndex = _assembly.Module.TypeRefTable.GetTypeReferenceById(CilTypeIdGenerator.GenerateTypeId("System.Diagnostics.CodeAnalysis", "ExcludeFromCodeCoverageAttribute"))?.TableRowIndex;
            _isExternalInitTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "IsExternalInit");
            // The IsExternalInit id is kept only if the type is defined in or referenced by this
            // module, because the init-accessor check compares against it.
            if (!_assembly.Module.TypeDefTable.ContainsTypeWithId(_isExternalInitTypeId.Value) && !_assembly.Module.TypeRefTable.ContainsTypeWithId(_isExternalInitTypeId.Value))
                _isExternalInitTypeId = null;

            _hashGenerationContext = new HashGenerationContext();
            // Hashes of the absolute paths of all workspace code files, collected into a set used
            // during method hash generation.
            _hashGenerationContext.CodeFilePathHashesInWorkspace = _instrumentationParameters.CodeFilePathsByWorkspaceFilePath.Keys.Select(f => new CilString(f.AbsolutePath).GetHash()).ToHashSet();
        }

        public void CleanUp()
        {
            // Releases the session that owns the loaded assembly, so the Assembly property and all
            // extraction methods should not be used afterwards.
            _session.Dispose();
        }

        public CilAssembly Assembly => _assembly;

        public string Identity => null;

        public bool AllowPartiallyTrustedCallersAttributeClashExists { get; private set; }

        /// <summary>
        /// Removes, in place, the concerns that report they do not apply to this assembly; after
        /// RemoveAt the index is stepped back so the element that moved into the freed slot is also
        /// checked, e.g. with [A,B,C] where A and B do not apply, A is removed at index 0, the
        /// index returns to 0 and B is checked and removed next.
        /// </summary>
        private void removeUnusedConcerns(List<IInstrumentationConcern> concerns)
        {
            for (var index = 0; index < concerns.Count; index++)
            {
                if (!concerns[index].CheckDoesApplyForAssembly(_assembly))
                {
                    concerns.RemoveAt(index);
                    index--;
                }
            }
        }

        /// <summary>
        /// Capacity estimate for RDI scope indexes: with no expected count it allows three per
        /// method (200 methods gives 600), otherwise the expected count plus 10 (50 gives 60).
        /// </summary>
        private int getExpectedPotentialNumberOfScopes(int methodCount)
        {
            if (_instrumentationParameters.ExpectedRdiScopeCount == 0)
                return methodCount * 3;

            return _instrumentationParameters.ExpectedRdiScopeCount + 10;
        }

        /// <summary>
        /// Capacity estimate for RDI data points: six per method when no expected count is given
        /// (200 methods gives 1200), otherwise the expected count plus 20.
        /// </summary>
        private int getExpectedPotentialNumberOfDataPoints(int methodCount)
        {
            if (_instrumentationParameters.ExpectedRdiDataPointCount == 0)
                return methodCount * 6;

            return _instrumentationParameters.ExpectedRdiDataPointCount + 20;
        }

        /// <summary>
        /// Builds the concern lists, prepares the output and the shared method context, then
        /// instruments every type inside nested performance tracking activities and finally writes
        /// the modified assembly back to its file.
        /// </summary>
        public InstrumentationOutput Instrument(IInstrumentationFilter[] instrumentationFilters, PerfTracker perfTracker)
        {
            _methodReturnRewritePositions = new MethodReturnRewritePositions();

            _complexInstrumentationConcerns = new List<IInstrumentationConcern>();
            // The tail concern is always first in the full list, created with true here and with
            // false in the simplified list.
            _complexInstrumentationConcerns.Add(new TailInstrumentationConcern(true));

            if (_instrumentationParameters.InstrumentForClassCoverage)
                _complexInstrumentationConcerns.Add(new ClassCoverageInstrumentationConcern());

            _complexInstrumentationConcerns.Add(new TypeMockInstrumentationConcern());

            // Runtime async instrumentation needs all three of performance measurement, RDI and
            // runtime async support in the loaded output.
            var instrumentRuntimeAsync = _instrumentForPerformanceMeasurement && _instrumentationParameters.EnableRdi && _instrumentationParameters.LoadOutput.RuntimeAsyncEnabled;

            // The same performance tracking concern instance is passed both to the RDI concern and
            // to the try/finally wrapper, so they work with one shared object.
            var complexPerformanceTrackingConcern = new PerformanceTrackingInstrumentationConcern();
            // Only one of the three try/finally arrangements is added: runtime async wrapping
            // performance tracking and RDI, performance tracking with RDI, or performance tracking
            // alone.
            if (instrumentRuntimeAsync)
            {
                _complexInstrumentationConcerns.Add(new TryFinallyInstrumentationConcern(
                    new RuntimeAsyncInstrumentationConcern(
                        complexPerformanceTrackingConcern,
                        new RdiInstrumentationConcern(complexPerformanceTrackingConcern)
                    )
                ));
            }
            else if (_instrumentationParameters.EnableRdi)
            {
                _complexInstrumentationConcerns.Add(new TryFinallyInstrumentationConcern(
                    complexPerformanceTrackingConcern,
                    new RdiInstrumentationConcern(complexPerformanceTrackingConcern)
                ));
            }
            else
            {
                _complexInstrumentationConcerns.Add(new TryFinallyInstrumentationConcern(complexPerformanceTrackingConcern));
            }

            if (_instrumentationParameters.DetectStackOverflow)
                _complexInstrumentationConcerns.Add(new StackOverflowCheckingInstrumentationConcern());

            if (_instrumentationParameters.ControlThreadAffinity)
                _complexInstrumentationConcerns.Add(new CpuAffinityInstrumentationConcern());

            // Pruned after all additions, so the order of the remaining concerns matches the order
            // they were added in.
            removeUnusedConcerns(_complexInstrumentationConcerns);

            // The simplified list has no try/finally, performance tracking, RDI or runtime async
            // concerns; it adds the coverage-only concern instead and builds the tail concern with
            // false.
            _simplifiedInstrumentationConcerns = new List<IInstrumentationConcern>();
            _simplifiedInstrumentationConcerns.Add(new TailInstrumentationConcern(false));

            if (_instrumentationParameters.InstrumentForClassCoverage)
                _simplifiedInstrumentationConcerns.Add(new ClassCoverageInstrumentationConcern());

            _simplifiedInstrumentationConcerns.Add(new TypeMockInstrumentationConcern());
            _simplifiedInstrumentationConcerns.Add(new CoverageOnlyInstrumentationConcern());

            if (_instrumentationParameters.DetectStackOverflow)
                _simplifiedInstrumentationConcerns.Add(new StackOverflowCheckingInstrumentationConcern());

            if (_instrumentationParameters.ControlThreadAffinity)
                _simplifiedInstrumentationConcerns.Add(new CpuAffinityInstrumentationConcern());

            removeUnusedConcerns(_simplifiedInstrumentationConcerns);

            // Coverage output is sized by the total line count of the source line map, which
            // bounds the marker indexes accepted later.
            var output = new InstrumentationOutput(_instrumentationParameters.SourceLineMap.CountOfAllLines);

            // The RDI structure is created only when RDI is enabled; otherwise it is left unset
            // here and the method context receives whatever the output holds.
            if (_instrumentationParameters.EnableRdi)
            {
                // The row count of the MethodDef table serves as the method count for all capacity
                // estimates, with data references sized at four per method.
                var numberOfMethods = (int) _assembly.Module.MethodDefTable.TableInfo.NumberOfRows;

                var scopeDefaultSize = getExpectedPotentialNumberOfScopes(numberOfMethods);

                output.RdiStructure = new RdiComponentStructure
                {
                    DataPoints = new RdiDataPointIndex(getExpectedPotentialNumberOfDataPoints(numberOfMethods), _instrumentationParameters.SourceLineMap.CountOfAllLines),
                    DataReferences = new RdiDataReferenceIndex(numberOfMethods*4),
                    StartingScopes = new RdiScopeIndex(scopeDefaultSize, _instrumentationParameters.SourceLineMap.CountOfAllLines),
                    EndingScopes = new RdiScopeIndex(scopeDefaultSize, _instrumentationParameters.SourceLineMap.CountOfAllLines),
                    ComponentMappingId = _instrumentationParameters.ComponentMappingId,
                    ComponentUniqueName = _instrumentationParameters.ComponentUniqueName,
                    SourceLineMap = _instrumentationParameters.SourceLineMap,
                    EnableRdiSettingsByScopeTransientId = new Dictionary<uint, BoolSettingValue>(),
                    MethodDataLimitSettingsByScopeTransientId = new Dictionary<uint, uint>(),
                    StringLengthLimitSettingsByDataPointTransientId = new Dictionary<uint, uint>(),
                };

                if (_instrumentationParameters.CollectControlFlow)
                    output.RdiStructure.ControlFlowLines = new RdiControlFlowLineIndex(_instrumentationParameters.SourceLineMap.CountOfAllLines);
            }

            // The null-conditional leaves the index null when the module has no symbols data
            // source.
            _sequencePointIndex = _assembly.Module.SymbolsDataSource?.CreateSequencePointIndex();

            // Order inside this activity matters: the manipulation operation is begun first, the
            // runtime assembly is imported into it, the method context is built, all types are
            // instrumented, and only then is the file written.
            perfTracker.TrackActivity("Instrument assembly", () =>
            {
                CilManipulationOperation manipulationOperation = null;

                perfTracker.TrackActivity("Map symbol document paths", () =>
                {
                    // Assigned inside the lambda into the captured outer variable so later steps
                    // can use the same operation.
                    manipulationOperation = _assembly.BeginManipulation(_builtAssemblyFilePath);
                    manipulationOperation.MapSymbolDocumentPaths(_instrumentationParameters.CodeFilePathsByWorkspaceFilePath);
                });

                _importedRuntimeAssembly = new ImportedNCrunchRuntimeAssembly(_context, manipulationOperation,  _instrumentationParameters.PlatformType, instrumentRuntimeAsync);

                // LastDocumentId starts at ulong.MaxValue so that the first sequence point of the
                // first method is treated as a change of document and triggers the document
                // lookup.
                _methodContext = new MethodInstrumentationContext
                {
                    ComponentId = (uint)_instrumentationParameters.ComponentMappingId,
                    ImportedRuntimeAssembly = _importedRuntimeAssembly,
                    CodeFileIdsByFilePath = _instrumentationParameters.CodeFileIdsByFilePath,
                    ReturnRewritePositions = _methodReturnRewritePositions,
                    CodeFilePathsByWorkspaceFilePath = _instrumentationParameters.CodeFilePathsByWorkspaceFilePath,
                    Output = output,
                    LineMap = _instrumentationParameters.SourceLineMap,
                    SequencePointHandler = _assembly.Module.SequencePointHandler,
                    InstructionScopeIndex = new RdiMethodInstructionScopeIndex(),
                    LastDocumentId = ulong.MaxValue,
                    ComponentStructure = output.RdiStructure,
                    DataTypeHandlers = _instrumentationParameters.RdiDataTypeHandlers
                };

                // Directives are attached only when at least one code file has them; lookups later
                // use a null-conditional, so an unset map simply means no directives.
                if (_instrumentationParameters.InstrumentationDirectivesByCodeFileId.Count > 0)
                    _methodContext.InstrumentationDirectivesByCodeFileId = _instrumentationParameters.InstrumentationDirectivesByCodeFileId;

                foreach (var concern in _simplifiedInstrumentationConcerns)
                    concern.CheckDoesApplyForAssembly(_assembly);

                perfTracker.TrackActivity("Instrument types", () =>
                {
                    foreach (var type in _assembly.Types)
                    {
                        try
                        {
                            // Any failure is rethrown as a new exception whose message names the
                            // type and includes the original exception text.
                            instrumentType(type, manipulationOperation, instrumentationFilters, _hashGenerationContext);
                        }
                        catch (Exception e)
                        {
                            throw new Exception("Unable to instrument type " + type.FullName + " due to exception: " + e.ToString());
                        }
                    }
                });

                // The file is written only after every type has been processed, so an exception
                // from any type stops the write.
                perfTracker.TrackActivity("Write assembly file back to disk", manipulationOperation.WriteToFile);
            });

            return output;
        }

        /// <summary>
        /// Returns true when any attribute produced by the resolver is built through a MemberRef
        /// constructor whose type is the ExcludeFromCodeCoverage TypeRef. Once the constructor row
        /// is known, each attribute's constructor index is compared with it directly; before that,
        /// each MemberRef's parent is read and checked against the TypeRef row, and the first match
        /// is cached. Attributes whose constructor is not a MemberRef are never matched, and the
        /// function returns false whenever the attribute type is not referenced.
        /// </summary>
        private bool checkIfExcludeFromCodeCoverageAttributeIsImplemented(Func<CilCustomAttributeEnumerable> customAttributeResolver)
        {
            if (_excludeFromCodeCoverageAttributeConstructorTableRowIndex != null)
            {
                using (var customAttributes = customAttributeResolver().GetEnumerator())
                {
                    while (customAttributes.MoveNext())
                    {
                        var attribute = customAttributes.Current;
                        var constructorTypeIndex = attribute.TypeConstructor;
                        if (constructorTypeIndex.ParentType == CilCustomAttributeTypeType.MemberRef && constructorTypeIndex.TableIndex == _excludeFromCodeCoverageAttributeConstructorTableRowIndex.Value)
                            return true;
                    }
                }
            }
            else if (_excludeFromCodeCoverageAttributeTableRowIndex != null)
            {
                using (var customAttributes = customAttributeResolver().GetEnumerator())
                {
                    while (customAttributes.MoveNext())
                    {
                        var attribute = customAttributes.Current;
                        var constructorTypeIndex = attribute.TypeConstructor;
                        if (constructorTypeIndex.ParentType == CilCustomAttributeTypeType.MemberRef)
                        {
                            var constructor = _assembly.Module.MemberRefTable.GetRowByIndex(constructorTypeIndex.TableIndex);
                            var typeReference = constructor.ReferencedType;
                            if (typeReference.ParentType == CilMemberRefParentType.TypeRef && typeReference.TableIndex == _excludeFromCodeCoverageAttributeTableRowIndex.Value)
                            {
                                // After caching, later calls take the first branch and compare
                                // only against this constructor row.
                                _excludeFromCodeCoverageAttributeConstructorTableRowIndex = constructorTypeIndex.TableIndex;
                                return true;
                            }
                        }
                    }
                }                
            }

            return false;
        }

        /// <summary>
        /// Skips the module pseudo-type and types carrying the exclusion attribute, tells the full
        /// concern list that a type begins, then filters and instruments each method, choosing the
        /// concern list per method.
        /// </summary>
        private void instrumentType(CilTypeDefinition type, CilManipulationOperation manipulationOperation, IInstrumentationFilter[] instrumentationFilters, HashGenerationContext context)
        {
            if (type.Name == "<Module>" || checkIfExcludeFromCodeCoverageAttributeIsImplemented(() => type.CustomAttributes)) 
                return;

            // Only the full list receives BeginTypeInstrumentation, even though a method may later
            // fall back to the simplified list.
            foreach (var concern in _complexInstrumentationConcerns)
                concern.BeginTypeInstrumentation(type);

            // Type-level state is set once here and survives the per-method reset in
            // instrumentMethod.
            _methodContext.Type = type;
            _methodContext.TypeIsAsyncStateMachine = type.IsAsyncStateMachine();

            foreach (var method in type.Methods)
            {
                try
                {
                    // A method is skipped if it fails the basic checks or if any single filter
                    // rejects it.
                    if (!methodCanBeInstrumented(method))
                        continue;

                    var skip = false;
                    foreach (var instrumentationFilter in instrumentationFilters)
                    {
                        if (!instrumentationFilter.CheckIfMethodCanBeInstrumented(_assembly, method))
                        {
                            skip = true;
                            break;
                        }
                    }

                    if (skip)
                        continue;

                    // A local copy, so the downgrades below affect only this method and never the
                    // assembly-wide setting.
                    bool instrumentForPerformanceMeasurement = _instrumentForPerformanceMeasurement;
                    bool isConstructor = method.IsInstanceConstructor;

                    if (instrumentForPerformanceMeasurement && _assembly.Module.IsDotNetV2Metadata && type.HasGenericParameters && isConstructor)
                    {
                        // This is a work around for a runtime bug in .NET where if you use -O performance tracking on a generic type's method
                        // then generate a full debug version of the method (like NCrunch does due to nested breakpoints)
                        // then the runtime will crash the process (by throwing a fatal exception to runtime end consumers).
                        instrumentForPerformanceMeasurement = false;
                    }
                    else if (_isExternalInitTypeId != null && method.Signature.ReturnType.SignatureType == ElementType.CModReqD)
                    {
                        // Reached only when the generic constructor case above did not apply; the
                        // return type's required modifier is resolved and compared with the
                        // IsExternalInit id.
                        if (method.Signature.ReturnType.GetModifierTableIndex().GetReferencedTypeId(method.Module) == _isExternalInitTypeId.Value)
                        {
                            // Used in the odd property init syntax. No performance tracking allowed as no locals exist for exceptions.
                            instrumentForPerformanceMeasurement = false;
                        }   
                    }

                    // Methods that keep performance measurement start on the full list and the
                    // rest go straight to the simplified list.
                    _activeConcerns = instrumentForPerformanceMeasurement ? _complexInstrumentationConcerns : _simplifiedInstrumentationConcerns;

                    var methodBody = method.Body;
                    // instrumentMethod returns true only after switching the active list to the
                    // simplified one, so the loop makes a second attempt with that list; a second
                    // request for a simpler approach throws, so there are at most two passes.
                    do {}
                    while (instrumentMethod(manipulationOperation, method, type, methodBody, isConstructor, context));
                }
                catch (Exception e)
                {
                    throw new Exception("Unable to instrument method " + method.ToString() + " due to exception: " + e.ToString());
                }
            }
        }
   
        /// <summary>
        /// Replaces one method body with an instrumented copy. It returns true only when a concern
        /// asks for the simpler approach, after rolling back; every other exit either rolls back,
        /// leaving the original body and copying its symbols, or completes the replacement, and
        /// then returns false.
        /// </summary>
        private bool instrumentMethod(CilManipulationOperation manipulationOperation, CilMethodDefinition method, CilTypeDefinition type, CilMethodBody body, bool isInstanceConstructor,
            HashGenerationContext context)
        {
            _methodContext.Reset();
            _methodContext.Method = method;
            // A new replacement operation is opened on every attempt, which is why every path
            // below ends in either Rollback or Complete.
            _methodContext.ReplacementOperation = manipulationOperation.ReplaceMethodBody(method.TableRowIndex);
            _methodContext.SequencePointIndex = method.IndexSequencePoints(_sequencePointIndex);
            _methodContext.IsInstanceConstructor = isInstanceConstructor;

            // Methods with no sequence points are left untouched unless class coverage is on and
            // the method is an instance constructor, which is still instrumented without symbols.
            if (_methodContext.SequencePointIndex == null && !(_instrumentationParameters.InstrumentForClassCoverage & isInstanceConstructor))
            {
                _methodContext.ReplacementOperation.CopyMethodSymbols();
                _methodContext.ReplacementOperation.Rollback();
                return false;
            }

            // Offsets used for sequence point lookups are taken relative to this first instruction
            // address.
            _methodContext.FirstInstructionOffset = method.Body.FirstInstructionAddress.Offset;
            _methodContext.FirstSequencePoint = findFirstMethodSequencePoint();
            // The id is requested as not inherited, because the method is being instrumented on
            // its own declaring type.
            _methodContext.ClassMethodId = _methodIdCache.GetMethodId(method, type, false, context);
            _methodContext.CurrentSequencePoint = null;
            _methodContext.CoverageMarkerIndex = -1;
            _methodContext.SequencePointsProcessed = 0;
            _methodContext.SequencePointsDisallowedByDirective = 0;

            // Document state is aligned before any concern begins, so concerns see the code file
            // id, line range and directives of the method's first relevant sequence point.
            if (!_methodContext.FirstSequencePoint.IsIrrelevant)
                alignDocumentStateWithSequencePoint(_methodContext.FirstSequencePoint);

            // Every concern's BeginMethodInstrumentation runs before any concern adds its initial
            // instructions.
            foreach (var concern in _activeConcerns)
                concern.BeginMethodInstrumentation(_methodContext);

            foreach (var concern in _activeConcerns) 
                concern.AddInitialInstructions(_methodContext);

            var hasHitInstructionWhichForcesEndOfMethodInstrumentation = false;

            foreach (var instruction in body)
            {
                _methodContext.PreviousInstruction = _methodContext.CurrentInstruction;
                _methodContext.CurrentInstruction = instruction;
                _methodContext.CurrentInstructionCode = instruction.OpCode.Code;

                var useStandardInstructionCopyPath = true;
                // The target offset is captured before concerns emit anything for this
                // instruction, so the mapping below spans any injected code.
                var oldOffset = _methodContext.ReplacementOperation.CurrentTargetOffset;
                uint newOffset;

                // Once a concern asks to skip the rest of the method, remaining instructions get
                // no sequence point processing and no concern calls and are just copied.
                if (!hasHitInstructionWhichForcesEndOfMethodInstrumentation)
                {
                    processSequencePointForCurrentInstruction();

                    foreach (var concern in _activeConcerns)
                    {
                        var outcome = concern.PreInstrumentCurrentInstruction();
                        // The main instrumentation step runs only when the pre-instrumentation
                        // result is Continue or lower in the enum order; a higher result is used
                        // as the outcome directly.
                        if (outcome <= InstructionInstrumentationResult.Continue)
                            outcome = concern.InstrumentCurrentInstruction();

                        // Every active concern is consulted for every instruction, and only the
                        // four listed outcomes change the flow; any other outcome has no effect
                        // here.
                        switch (outcome)
                        {
                            case InstructionInstrumentationResult.UseSimplerApproach:
                                // Guards against an endless retry, since the simplified list is
                                // the last fallback for instrumentType's loop.
                                if (ReferenceEquals(_activeConcerns, _simplifiedInstrumentationConcerns))
                                    throw new Exception("Already using simplified instrumentation approach");
                                _methodContext.ReplacementOperation.Rollback();
                                _activeConcerns = _simplifiedInstrumentationConcerns;
                                return true;

                            case InstructionInstrumentationResult.InstructionReplaced:
                                useStandardInstructionCopyPath = false;
                                break;

                            case InstructionInstrumentationResult.SkipRestOfMethod:
                                hasHitInstructionWhichForcesEndOfMethodInstrumentation = true;
                                break;

                            // Ends instrumentation for this method and restores the original body
                            // with its symbols.
                            case InstructionInstrumentationResult.CannotInstrument:
                                _methodContext.ReplacementOperation.CopyMethodSymbols();
                                _methodContext.ReplacementOperation.Rollback();
                                return false;
                        }
                    }
                }

                // A concern that replaced an instruction may supply the debug offset for it; the
                // value is used once and cleared so the next instruction falls back to the current
                // target offset.
                if (_methodContext.ReplacedInstructionNewDebugOffset != null)
                {
                    newOffset = _methodContext.ReplacedInstructionNewDebugOffset.Value;
                    _methodContext.ReplacedInstructionNewDebugOffset = null;
                }
                else
                {
                    newOffset = _methodContext.ReplacementOperation.CurrentTargetOffset;
                }

                if (useStandardInstructionCopyPath)
                {
                    // Short branch forms are widened while instrumentation is active, since
                    // injected code can push targets out of the one-byte range; after a skip,
                    // instructions are copied unchanged.
                    if (instruction.OpCode.NeedsConversionToLongForm && !hasHitInstructionWhichForcesEndOfMethodInstrumentation)
                        _methodContext.ReplacementOperation.AppendLongFormConvertedInstruction(instruction);
                    else
                        _methodContext.ReplacementOperation.AppendCopiedInstruction(instruction);
                }

                // Records where the original instruction now lives in the new body so that symbols
                // and debug data follow the rewritten code.
                _methodContext.ReplacementOperation.MapInstructionFromSourceBufferToTargetOffset(instruction.Address.Offset, oldOffset, newOffset);
            }

            // When directives disallowed at least one sequence point and none were marked, the
            // whole method is left uninstrumented; e.g. a method whose three lines all fall under
            // a disallowing directive ends with Disallowed 3 and Processed 0 and is rolled back.
            if
            (
                _methodContext.SequencePointsDisallowedByDirective > 0
                && _methodContext.SequencePointsProcessed == 0
            )
            {
                _methodContext.ReplacementOperation.CopyMethodSymbols();
                _methodContext.ReplacementOperation.Rollback();
                return false;
            }


            // Completion order is fixed: concerns finalise, the target size is set, original
            // exception handlers are copied using the context's code end offset, concerns
            // complete, and the operation is completed with the stack size.
            foreach (var concern in _activeConcerns)
                concern.FinaliseMethod();

            _methodContext.ReplacementOperation.SetTargetMethodSize();

            if (body.HasExceptionHandlers)
            {
                foreach (var handler in body.ExceptionHandlers)
                    _methodContext.ReplacementOperation.AddCopiedExceptionHandler(handler, _methodContext.MethodCodeEndOffset);
            }

            // The max stack passed to Complete is the largest minimum reported by any active
            // concern, e.g. 2, 4 and 1 give 4.
            ushort minimumStackSizeNeeded = 0;

            foreach (var concern in _activeConcerns)
            {
                concern.CompleteMethodInstrumentation();
                var concernMaxStackSize = concern.MinimumStackSizeNeeded;
                if (concernMaxStackSize > minimumStackSizeNeeded)
                    minimumStackSizeNeeded = concernMaxStackSize;
            }

            _methodContext.ReplacementOperation.Complete(minimumStackSizeNeeded);
            return false;
        }

        /// <summary>
        /// Scans the body in order and returns the first relevant sequence point, or
        /// CilSequencePoint.Null when there is no index or no relevant point.
        /// </summary>
        private CilSequencePoint findFirstMethodSequencePoint()
        {
            if (_methodContext.SequencePointIndex == null)
                return CilSequencePoint.Null;

            foreach (var instruction in _methodContext.Method.Body)
            {
                var sequencePoint = _methodContext.SequencePointIndex.GetSequencePoint(instruction.Address.Offset - _methodContext.FirstInstructionOffset);
                if (!sequencePoint.IsIrrelevant)
                    return sequencePoint;
            }

            return CilSequencePoint.Null;
        }

        /// <summary>
        /// Does nothing while the document id is unchanged. On a change it clears the component
        /// member id, then sets the code file id, its source line range and its directives only
        /// when the document name is a valid absolute path mapped to a workspace file with a known
        /// code file id; otherwise the member id stays null and later sequence points in that
        /// document are not marked.
        /// </summary>
        private void alignDocumentStateWithSequencePoint(CilSequencePoint sequencePoint)
        {
            if (sequencePoint.DocumentId != _methodContext.LastDocumentId)
            {
                _methodContext.LastDocumentId = sequencePoint.DocumentId;
                var documentName = _methodContext.SequencePointHandler.ReadDocumentName(sequencePoint.DocumentId);
                _methodContext.ComponentMemberIdForSequencePoint = null;

                if (documentName != null && FilePath.IsValidAbsolutePath(documentName))
                {
                    var absoluteDocumentFilePath = FilePath.FromAbsolutePath(documentName);
                    var workspaceDocumentFilePath = _methodContext.CodeFilePathsByWorkspaceFilePath.TryGet(absoluteDocumentFilePath);
                    if (workspaceDocumentFilePath != null && _methodContext.CodeFileIdsByFilePath.TryGetValue(workspaceDocumentFilePath, out var codeFileId))
                    {
                        _methodContext.ComponentMemberIdForSequencePoint = codeFileId;
                        _methodContext.CurrentSourceLineRange = _methodContext.LineMap.GetSourceLineRangeForCodeFile(codeFileId);
                        _methodContext.CurrentDirectives = _methodContext.InstrumentationDirectivesByCodeFileId?.TryGet(_methodContext.ComponentMemberIdForSequencePoint.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per instruction while instrumentation is active. It looks up the sequence
        /// point at the instruction's relative offset, ignores irrelevant points and repeats of the
        /// current one, aligns document state, and, if the line maps to a valid marker, either
        /// counts it as disallowed by a directive or marks the line covered with this method's id.
        /// </summary>
        private void processSequencePointForCurrentInstruction()
        {
            _methodContext.IsMarkedSourceLine = false;
            // The relative offset is always computed, even without symbols, so concerns can read
            // it for every instruction.
            _methodContext.CurrentOffset = _methodContext.CurrentInstruction.Address.Offset - _methodContext.FirstInstructionOffset;

            if (_methodContext.SequencePointIndex == null)
                return;

            var sequencePoint = _methodContext.SequencePointIndex.GetSequencePoint(_methodContext.CurrentOffset);

            if (sequencePoint.IsIrrelevant)
                return;

            if (_methodContext.CurrentSequencePoint != null && sequencePoint.Equals(_methodContext.CurrentSequencePoint))
                return;

            _methodContext.CurrentSequencePoint = sequencePoint;

            alignDocumentStateWithSequencePoint(sequencePoint);

            if (_methodContext.ComponentMemberIdForSequencePoint == null || _methodContext.CurrentSourceLineRange == null)
                return;

            // Marker indexes below zero or beyond the output's source line array are discarded,
            // which also covers lines outside the code file's range.
            var markerIndex = _methodContext.CurrentSourceLineRange.GetMarkerIndexForSourceLine((int)sequencePoint.StartLine);
            if (markerIndex < 0 || markerIndex >= _methodContext.Output.SourceLines.Length)
                return;

            // The marker index is recorded before the directive check, so concerns still see it
            // for lines whose coverage is disallowed.
            _methodContext.CoverageMarkerIndex = markerIndex;

            if
            (
                _methodContext.CurrentDirectives != null &&
                _methodContext.CurrentDirectives.IsCoverageDisallowed((int) sequencePoint.StartLine-1)
            )
            {
                _methodContext.SequencePointsDisallowedByDirective++;
                return;
            }

            _methodContext.ReplacementOperation.MarkCurrentOffsetAsDebugIgnored();

            // The covered flag and the owning method id are stored at the same index in two
            // parallel arrays.
            _methodContext.Output.SourceLines[markerIndex] = true;
            _methodContext.Output.ClassMethodIds[markerIndex] = _methodContext.ClassMethodId;

            // Tells concerns that this instruction starts a marked source line, and counts toward
            // the check that decides whether the method is kept.
            _methodContext.IsMarkedSourceLine = true;
            _methodContext.SequencePointsProcessed++;
        }

        /// <summary>
        /// Rejects methods without a body, methods with the exclusion attribute on themselves or on
        /// their property, and, only while the proxy process is active, methods whose names start
        /// with "&lt;".
        /// </summary>
        private bool methodCanBeInstrumented(CilMethodDefinition method)
        {
            if (_instrumentationParameters.ProxyProcessIsActive)
            {
                if (method.Name.StartsWith("<"))
                    return false;
            }

            if (!method.HasBody)
                return false;

            if (checkIfExcludeFromCodeCoverageAttributeIsImplemented(() => method.CustomAttributes))
                return false;

            // Checked only when the method has property custom attributes, so an exclusion on the
            // property covers its accessors.
            var methodPropertyAttributes = method.PropertyCustomAttributes;
            if (methodPropertyAttributes != null && checkIfExcludeFromCodeCoverageAttributeIsImplemented(() => methodPropertyAttributes.Value))
                return false;

            return true;
        }

        public string GenerateSurfaceHash()
        {
            var surfaceHashGenerator = new AssemblySurfaceHashGenerator();
            // The surface hash is returned in its string form.
            return surfaceHashGenerator.ComputeHashForAssembly(_assembly).ToString();
        }

        /// <summary>
        /// Finds tests statically by wrapping the loaded assembly and giving each framework's
        /// discoverer to a single test finder call.
        /// </summary>
        public TestFinderDiscoveryResult DiscoverTests(TestFrameworkDescription[] applicableTestFrameworks, ComponentUniqueName testComponentUniqueName)
        {
            var wrappedAssembly = new WrappedCilAssembly(_assembly);
            var testFinder = new TestFinder();
            var describedDiscoverers = new List<DescribedTestFrameworkDiscoverer>(applicableTestFrameworks.Length);
            foreach (var testFramework in applicableTestFrameworks)
            {
                // Each framework must supply a discoverer for the standard platform type running
                // in pre-emptive reflection-only mode; one without it makes the whole call throw.
                var preEmptiveDiscoverer = testFramework.Discoverers.FirstOrDefault(e => e.SupportedFrameworkType == PlatformType.Standard && e.DiscoveryMode == TestDiscoveryMode.PreEmptiveReflectionOnly);
                if (preEmptiveDiscoverer == null)
                    throw new Exception("Test framework '" + testFramework.FrameworkName + "' is being used for optimised static analysis but does not have a compatible discoverer");

                describedDiscoverers.Add(new DescribedTestFrameworkDiscoverer(testFramework, preEmptiveDiscoverer));
            }

            var testFinderResult = testFinder.FindTestsForFrameworks(wrappedAssembly, _builtAssemblyFilePath, _adjustedAssemblyReferences.ToArray(), null, describedDiscoverers.ToArray(), testComponentUniqueName, _instrumentationParameters.PlatformType.PlatformType, null);

            return testFinderResult;
        }

        /// <summary>
        /// This processing is somewhat expensive to compute. You should only perform it if you really
        /// need this data.
        /// </summary>
        public AssemblyClassMethodData ExtractClassMethodData(TestFrameworkDescription[] applicableTestFrameworks, IDictionary<FilePath, MemberId> codeFileIDsByForegroundFilePath,
            bool storeImpactHashes)
        {
            // Method descriptions are collected into this container first by each framework's
            // finder and then by the per-type loop below.
            var methodData = new ClassMethodData();

            // This optimisation is extremely important. Some attribute reading can take way more time
            // than it should as the underlying CLR just loops through all possible attributes to find the one you ask for
            // until it finds what you're after. This results in a lot of completely unnecessary custom attribute parsing
            // which in projects with very large hierarchies can create tens of thousands of pretty pointless object
            // instances.

            var noAttributes = new ulong[0];
            // Attribute type ids from all frameworks are merged into one array, with a framework
            // that has none contributing nothing.
            var attributesAffectingAllTests = applicableTestFrameworks.SelectMany(f => f.AttributeTypeIdsAffectingAllTestsInFixture ?? noAttributes).ToArray();

            // With no frameworks and no impact hashes, nothing is collected and the result is
            // built from the empty container.
            if (applicableTestFrameworks.Length > 0 || storeImpactHashes)
            {
                // Keys are absolute paths compared case-insensitively, so document names read from
                // symbols match regardless of letter case.
                var codeFileIDsByForegroundSourceFilePath = new Dictionary<string, MemberId>(codeFileIDsByForegroundFilePath.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var codeFile in codeFileIDsByForegroundFilePath)
                    codeFileIDsByForegroundSourceFilePath[codeFile.Key.AbsolutePath] = codeFile.Value;

                foreach (var framework in applicableTestFrameworks)
                {
                    var classMethodFinder = framework.ClassMethodFinder;
                    if (classMethodFinder != null)
                    {
                        // Finder types are created through reflection, which needs a parameterless
                        // constructor, and the cast fails for a type not implementing the finder
                        // interface.
                        var finderRaw = Activator.CreateInstance(classMethodFinder.ResolvedType);
                        var finder = (IClassMethodDescriptionFinder)finderRaw;
                        finder.ExtractClassMethodDescriptionsForAssembly(methodData, codeFileIDsByForegroundSourceFilePath, _assembly, storeImpactHashes);
                    }
                }

                foreach (var type in _assembly.Types)
                {
                    try
                    {
                        // Each type starts from the same seed; its own hash is added only when
                        // impact hashes are stored, while matching attributes below are added in
                        // either case.
                        var typeHashBuilder = new FNV64(2166136261ul);

                        if (storeImpactHashes)
                            _hashGenerator.HashType(ref typeHashBuilder, type, _hashGenerationContext);

                        // A first pass folds every matching attribute from all methods into the
                        // type hash, so every method hash built in the second pass includes them.
                        foreach (var method in type.MethodsWithNonRepeatingInheritance)
                        {
                            foreach (var attribute in method.CustomAttributes)
                            {
                                var attributeId = attribute.GetAttributeTypeId();
                                for (var i = 0; i < attributesAffectingAllTests.Length; i++)
                                {
                                    if (attributeId == attributesAffectingAllTests[i])
                                    {
                                        _hashGenerator.HashCustomAttribute(ref typeHashBuilder, attribute, _hashGenerationContext);
                                        // Stops at the first match, so an attribute is hashed once
                                        // even if its id appears more than once in the merged
                                        // array.
                                        break;
                                    }
                                }
                            }

                        }

                        foreach (var method in type.MethodsWithNonRepeatingInheritance)
                            tryStoreMethodDescription(storeImpactHashes, methodData, codeFileIDsByForegroundSourceFilePath, type, ref typeHashBuilder, method, _hashGenerationContext);
                    }
                    catch (Exception e)
                    {
                        // Any failure is rethrown as a type hash exception naming the type and
                        // including the original exception text.
                        throw new CilTypeHashException("Unable to hash type '" + type + "' due to exception: " + e.ToString());
                    }
                }
            }

            return new AssemblyClassMethodData(methodData.ClassMethodsById, methodData.TotalHashOfAllIL.Value);
        }

        public CoverageReportStructure ExtractCoverageReportStructure()
        {
            // Paths are resolved against the directory of the expected foreground build output.
            return CoverageReportStructure.FromAssembly(Assembly, _instrumentationParameters.CodeFilePathsByWorkspaceFilePath, _expectedForegroundBuildOutputPath.Directory);
        }

        public RdiTypeHandlingStrategyIndex IdentifyRdiTypeHandlingStrategies()
        {
            // Capacity covers one entry per TypeDef row plus one per TypeRef row.
            var index = new RdiTypeHandlingStrategyIndex((int) (_assembly.Module.TypeDefTable.TableInfo.NumberOfRows + _assembly.Module.TypeRefTable.TableInfo.NumberOfRows));
            foreach (var type in _assembly.Module.TypeDefTable)
                indexTypeHandlingStrategiesForType(type, index);
            // References into the runtime system library get CallToString directly, and every
            // other reference is resolved to its definition and handled like a local type.
            foreach (var type in _assembly.Module.TypeRefTable)
            {
                // We only care about runtime types if they cant be locally scoped.
                if (type.IsReferencingRuntimeSystemLibrary)
                    index.AddTypeHandlingStrategy(type.GetId(), RdiTypeHandlingStrategy.CallToString);
                else
                    indexTypeHandlingStrategiesForType(type.ResolveDefinition(), index);
            }
            return index;
        }

        /// <summary>
        /// Walks from the declared type up through its base types and stops at the first one whose
        /// ToString is found in this module's MethodDef table. The strategy is recorded against the
        /// declared type's id, not the type where ToString was found; e.g. for C deriving from B,
        /// where only B defines ToString, C's id gets the strategy chosen from B's method. If no
        /// type in the chain matches, no entry is added.
        /// </summary>
        private void indexTypeHandlingStrategiesForType(CilTypeDefinition declaredType, RdiTypeHandlingStrategyIndex index)
        {
            CilTypeDefinition? type = declaredType;
            while (type != null)
            {
                var toStringMethod = _assembly.Module.MethodDefTable.GetMethodById(CilMethodDefinition.ConvertPartialIdToId(_toStringMethodPartialId, type.Value));
                if (toStringMethod != null)
                {
                    index.AddTypeHandlingStrategy(declaredType.GetId(), toStringMethod.Value.HasPossibleSideEffects ? RdiTypeHandlingStrategy.UseTypeNameAndWarnAboutToStringSideEffects : RdiTypeHandlingStrategy.CallToString);
                    return;
                }
                type = type.Value.ResolveBaseType();
            }
        }

        /// <summary>
        /// Stores one description per method, keyed by its method id, and a type-level entry the
        /// first time the type's id is seen. A method is skipped when it has no body, no relevant
        /// first sequence point, no document name, or a document not in the code file map.
        /// </summary>
        private void tryStoreMethodDescription(bool storeImpactHashes, ClassMethodData methodData, Dictionary<string, MemberId> codeFileIdsBySourcePath, CilTypeDefinition type,
            ref FNV64 typeHash, CilMethodDefinition method, HashGenerationContext context)
        {
            if (!method.HasBody)
                return;

            // For async methods the sequence points are looked up on the resolved target method,
            // falling back to the method itself when there is none.
            var targetMethodDefinition = method.TryResolveASyncTarget().GetValueOrDefault(method);
            var sequencePointHandler = method.Module.SequencePointHandler;
            var firstSequencePoint = sequencePointHandler?.GetFirstRelevantSequencePoint(targetMethodDefinition.Body, targetMethodDefinition.TableRowIndex);
            if (firstSequencePoint == null)
                return;

            var documentName = sequencePointHandler.ReadDocumentName(firstSequencePoint.Value.DocumentId);
            if (documentName == null)
                return;

            if (codeFileIdsBySourcePath.TryGetValue(documentName, out var memberId))
            {
                // A method counts as inherited when its declaring type's id differs from the type
                // being walked.
                var isInherited = method.ResolveDeclaringType().GetId() != type.GetId();
                var compilerGenerated = method.Name.IsCompilerGenerated;

                ulong hash;

                // Only non-inherited methods get a real hash: the method hash is added to a
                // builder assigned from the type hash, the result becomes this method's hash and
                // is also folded into the running total for all IL.
                if (storeImpactHashes && !isInherited)
                {
                    var methodHash = _hashGenerator.HashMethod(method, context, 10);
                    var methodHashBuilder = typeHash;
                    methodHashBuilder.AddToHash(methodHash);
                    methodData.TotalHashOfAllIL.AddToHash(methodHashBuilder.Value);
                    hash = methodHashBuilder.Value;
                }
                else
                {
                    // Inherited methods, and all methods when impact hashes are not stored, get a
                    // hash of zero.
                    hash = 0;
                }

                var storedMethodId = _methodIdCache.GetMethodId(method, type, isInherited, context);
                var typeStoredIdentifier = type.GetId();
                var methodTransientIdentifier = new TransientClassMethodIdentifier(method.Module.IdentityHash, method.MetadataToken.Token);
                // Assignment by key, so a later method with the same stored id replaces the
                // earlier description.
                methodData.ClassMethodsById[storedMethodId] = new ClassMethodDescription(memberId, (int)firstSequencePoint.Value.StartLine, hash,
                    typeStoredIdentifier, methodTransientIdentifier, false, isInherited, compilerGenerated, method.IsOverridingMethod, method.IsConstructor);

                // The type entry is created from the first stored method of the type, flagged as a
                // type entry and never as a constructor; later methods leave it as it is.
                if (!methodData.ClassMethodsById.ContainsKey(typeStoredIdentifier)) // type signature might collide in rare cases
                    methodData.ClassMethodsById[typeStoredIdentifier] = new ClassMethodDescription(
                        memberId, (int)firstSequencePoint.Value.StartLine, hash, typeStoredIdentifier, methodTransientIdentifier, true, isInherited, compilerGenerated, method.IsOverridingMethod, false);
            }
        }
    }
}
