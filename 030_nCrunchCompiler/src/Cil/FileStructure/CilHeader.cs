/*
 * Rewrites compiled CIL methods and reads header fields of an in-memory assembly image. CilHeader
 * reads and writes fixed offsets from its address and uses the PE headers to turn the metadata RVA
 * into an address. MethodInstrumentor replaces one method body and copies the original
 * instructions into it, inserting coverage or timing calls at source-line starts. Its calls must
 * run in order: the constructor, then DeclareVariables before any line marker, then
 * TryInstrumentInstructions, then CreateFinalisationBlock. CompleteMethodInstrumentation comes
 * last; it patches the recorded leave operands and wraps the body in a finally handler.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Symbols;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.Cil.FileStructure
{
	/// <summary>
	/// Holds only an address plus the PE headers, so every property reads or writes the underlying
	/// image directly at a fixed offset from Address rather than caching values.
	/// </summary>
	public struct CilHeader
	{
		public CilAddress Address;
		
		/// <summary>
		/// Needed only to resolve the metadata RVA into an address in MetadataAddress.
		/// </summary>
		private CilPeHeaders peHeaders;
		
		public CilHeader(CilAddress cilHeaderAddress, CilPeHeaders peHeaders)
		{
			this.Address = cilHeaderAddress;
			this.peHeaders = peHeaders;
		}
		
		/// <summary>
		/// Asks the manipulated file to remap the RVA pointers stored at offsets 8, 24, 32 and 48
		/// so they point into the target layout; offset 8 is the metadata RVA and 32 the
		/// strong-name signature RVA read below.
		/// </summary>
		public void MapRvas(CilManipulatedFileContent fileContent)
		{
			fileContent.TryMapSourceRVAPointerToTargetRVA(this.Address + 8);
			fileContent.TryMapSourceRVAPointerToTargetRVA(this.Address + 24);
			fileContent.TryMapSourceRVAPointerToTargetRVA(this.Address + 32);
			fileContent.TryMapSourceRVAPointerToTargetRVA(this.Address + 48);
		}
		
		/// <summary>
		/// Size paired with the metadata RVA stored four bytes earlier at offset 8.
		/// </summary>
		public uint MetadataSize
		{
			get
			{
				return (this.Address + 12).ReadUInt32();
			}
			set
			{
				(this.Address + 12).WriteUInt32(value);
			}
		}
		
		public CilRuntimeFlags Flags
		{
			get
			{
				return (CilRuntimeFlags)(this.Address + 16).ReadUInt32();
			}
			set
			{
				(this.Address + 16).WriteUInt32((uint)value);
			}
		}
		
		public uint EntryPointToken
		{
			get
			{
				return (this.Address + 20).ReadUInt32();
			}
		}
		
		public CilRelativeVirtualAddress StrongNameSignatureAddress
		{
			get
			{
				return (this.Address + 32).ReadRelativeVirtualAddress();
			}
			set
			{
				(this.Address + 32).WriteRelativeVirtualAddress(value);
			}
		}
		
		public uint StrongNameSignatureSize
		{
			get
			{
				return (this.Address + 36).ReadUInt32();
			}
			set
			{
				(this.Address + 36).WriteUInt32(value);
			}
		}
		
		/// <summary>
		/// Reads the RVA at offset 8 and converts it through the PE headers; the conversion
		/// result's Value is taken directly, so the RVA must resolve.
		/// </summary>
		public CilAddress MetadataAddress
		{
			get
			{
				return (this.Address + 8).ReadRelativeVirtualAddress().TryConvertToCilAddress(this.peHeaders).Value;
			}
		}
	}
}

namespace nCrunch.Compiler.NewStaticManipulation
{
	/// <summary>
	/// Builds one replacement method body; the struct carries the offsets and local slots that
	/// later steps depend on, so the same instance must be used from construction to completion.
	/// </summary>
	public struct MethodInstrumentor
	{
		public MethodInstrumentor(CilMethodDefinition method, CilManipulationOperation manipulationOperation, ImportedNCrunchRuntimeAssembly importedRuntimeAssembly, MethodReturnRewritePositions returnRewritePositions, int componentId, bool instrumentForPerformanceMeasurement, ICilSequencePointHandler sequencePointHandler, bool implementedOnValueType, uint typeMockStartRecordingMemberRefTableIndex, bool isInstanceConstructor)
		{
			this.method = method;
			this.typeMockStartRecordingMemberRefTableIndex = typeMockStartRecordingMemberRefTableIndex;
			this.sequencePointHandler = sequencePointHandler;
			this.returnRewritePositions = returnRewritePositions;
			// Starts a replacement for the method's table row; Abort rolls it back and
			// CompleteMethodInstrumentation finalises it.
			this.manipulatedMethod = manipulationOperation.ReplaceMethodBody(method.TableRowIndex);
			this.importedRuntimeAssembly = importedRuntimeAssembly;
			this.totalSize = (this.exitProbeLocalSlot = (this.entryProbeLocalSlot = 0));
			this.valueVariable = null;
			this.firstInstructionOffsetAfterMethodBody = null;
			this.componentId = (uint)componentId;
			this.instrumentForPerformanceMeasurement = instrumentForPerformanceMeasurement;
			this.returnsValue = (method.Signature.ReturnType.SignatureType != ElementType.Void);
			this.canInstrument = true;
			// Clears positions so Count covers only the leave instructions written for this
			// method.
			this.returnRewritePositions.Reset();
			// Value-type methods and non-constructors start the try region at offset 0;
			// reference-type instance constructors leave it null so TryInstrumentInstructions
			// places it after the first call.
			this.tryStartOffset = ((implementedOnValueType || !isInstanceConstructor) ? new uint?(0u) : default(uint?));
		}
		
		public void Abort()
		{
			this.manipulatedMethod.Rollback();
		}
		
		public void AddStackOverflowCheck()
		{
			this.manipulatedMethod.AppendInstruction(OpCodes.Call);
			this.manipulatedMethod.AppendInstructionOperand(this.importedRuntimeAssembly.EnsureStackSpaceExistsToken);
		}
		
		public void InstrumentConstructorForClassCoverage(int classIndex)
		{
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
			this.manipulatedMethod.AppendInstructionOperand(this.componentId);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
			this.manipulatedMethod.AppendInstructionOperand((uint)classIndex);
			this.manipulatedMethod.AppendInstruction(OpCodes.Call);
			this.manipulatedMethod.AppendInstructionOperand(this.importedRuntimeAssembly.MarkClassInstanceConstructedMethodToken);
		}
		
		public void AddInitialInstructions()
		{
			this.manipulatedMethod.AppendInstruction(OpCodes.Nop);
		}
		
		/// <summary>
		/// The entry slot starts at -1 and the exit slot at 0; the finally block passes the entry
		/// slot by address and the exit slot by value, and timing markers pass both by address.
		/// </summary>
		public void DeclareVariables()
		{
			this.entryProbeLocalSlot = this.manipulatedMethod.AppendVariable(ElementType.I4);
			this.exitProbeLocalSlot = this.manipulatedMethod.AppendVariable(ElementType.U4);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4_M1);
			this.manipulatedMethod.AppendInstruction(OpCodes.Stloc);
			this.manipulatedMethod.AppendInstructionOperand(this.entryProbeLocalSlot);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4_0);
			this.manipulatedMethod.AppendInstruction(OpCodes.Stloc);
			this.manipulatedMethod.AppendInstructionOperand(this.exitProbeLocalSlot);
		}
		
		/// <summary>
		/// Allocates at most one return-value local, shared by every rewritten ret and the final
		/// epilogue.
		/// </summary>
		private ushort EnsureReturnValueStored()
		{
			if (!this.valueVariable.HasValue)
			{
				this.valueVariable = new ushort?(this.manipulatedMethod.AppendVariable(this.method.Signature.ReturnType));
			}
			return this.valueVariable.Value;
		}
		
		/// <summary>
		/// Marks the end of the try region and the start of the finally handler, which calls the
		/// exit method then endfinally.
		/// </summary>
		public void CreateFinalisationBlock()
		{
			this.firstInstructionOffsetAfterMethodBody = new uint?(this.manipulatedMethod.CurrentTargetOffset);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
			this.manipulatedMethod.AppendInstructionOperand(this.componentId);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldloca);
			this.manipulatedMethod.AppendInstructionOperand(this.entryProbeLocalSlot);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldloc);
			this.manipulatedMethod.AppendInstructionOperand(this.exitProbeLocalSlot);
			this.manipulatedMethod.AppendInstruction(OpCodes.Call);
			this.manipulatedMethod.AppendInstructionOperand(this.importedRuntimeAssembly.ExitMethodMethodToken);
			this.manipulatedMethod.AppendInstruction(OpCodes.Endfinally);
			// totalSize is the offset just past endfinally, where every rewritten leave lands to
			// reload the return value and return.
			this.totalSize = this.manipulatedMethod.CurrentTargetOffset;
			if (this.returnsValue)
			{
				this.manipulatedMethod.AppendInstruction(OpCodes.Ldloc);
				this.manipulatedMethod.AppendInstructionOperand(this.EnsureReturnValueStored());
			}
			this.manipulatedMethod.AppendInstruction(OpCodes.Ret);
		}
		
		/// <summary>
		/// Copies each source instruction into the new body, inserting a line marker whenever the
		/// sequence point changes and mapping source offsets to target offsets for branch and
		/// handler fixups.
		/// </summary>
		public InstrumentationResult TryInstrumentInstructions(IDictionary<FilePath, MemberId> codeFileIdsByFilePath, ComponentSourceLineMap lineMap)
		{
			CilAddress firstInstructionAddress = this.method.Body.FirstInstructionAddress;
			// Sentinel so the first sequence point triggers a document lookup.
			uint currentDocumentId = uint.MaxValue;
			MemberId? currentCodeFileId = null;
			CilSequencePoint? previousSequencePoint = null;
			bool baseConstructorCalled = false;
			foreach (CilInstruction instruction in this.method.Body)
			{
				// For reference-type constructors the try region begins at the instruction right
				// after the first Call; this offset is source-relative and is converted in
				// CompleteMethodInstrumentation.
				if (!this.tryStartOffset.HasValue)
				{
					if (baseConstructorCalled)
					{
						this.tryStartOffset = new uint?(instruction.Address.Offset - firstInstructionAddress.Offset);
					}
					else if (instruction.OpCode == OpCodes.Call)
					{
						baseConstructorCalled = true;
					}
				}
				// A call to the given member reference makes the method ineligible; an index of 0
				// disables this check.
				if (this.typeMockStartRecordingMemberRefTableIndex > 0u && this.IsMemberRefMethodCall(instruction))
				{
					return InstrumentationResult.CannotInstrument;
				}
				// Captured before any marker is appended, so branches to this instruction also run
				// its line marker.
				uint targetOffset = this.manipulatedMethod.CurrentTargetOffset;
				if (this.canInstrument && this.sequencePointHandler != null)
				{
					CilSequencePoint sequencePoint = this.sequencePointHandler.GetSequencePoint(instruction.Address.Offset - firstInstructionAddress.Offset);
					if (!sequencePoint.IsIgnored && (!previousSequencePoint.HasValue || !sequencePoint.Equals(previousSequencePoint.Value)))
					{
						if (sequencePoint.DocumentId != currentDocumentId)
						{
							currentDocumentId = sequencePoint.DocumentId;
							string documentName = this.sequencePointHandler.ReadDocumentName(sequencePoint.DocumentId);
							// A missing document name or an unknown path suppresses markers until
							// the document changes.
							if (documentName == null)
							{
								currentCodeFileId = null;
							}
							else
							{
								MemberId codeFileId;
								if (codeFileIdsByFilePath.TryGetValue(FilePath.FromAbsolutePath(documentName), out codeFileId))
								{
									currentCodeFileId = new MemberId?(codeFileId);
								}
								else
								{
									currentCodeFileId = null;
								}
							}
						}
						if (currentCodeFileId.HasValue)
						{
							int markerIndex = lineMap.GetMarkerIndexForSourceLine(currentCodeFileId.Value, (int)sequencePoint.StartLine);
							if (markerIndex >= 0)
							{
								this.MarkLineStart(markerIndex);
							}
						}
					}
					// Inserted markers lengthen the body, so short-form operands may no longer
					// reach their targets.
					if (instruction.OpCode.NeedsConversionToLongForm)
					{
						this.manipulatedMethod.AppendLongFormConvertedInstruction(instruction);
					}
					else if (this.instrumentForPerformanceMeasurement && instruction.OpCode == OpCodes.Ret)
					{
						if (this.returnsValue)
						{
							this.manipulatedMethod.AppendInstruction(OpCodes.Stloc);
							this.manipulatedMethod.AppendInstructionOperand(this.EnsureReturnValueStored());
						}
						this.manipulatedMethod.AppendInstruction(OpCodes.Leave);
						this.returnRewritePositions.Add(this.manipulatedMethod.CurrentTargetOffset);
						this.manipulatedMethod.AppendInstructionOperand(0u);
					}
					else
					{
						this.manipulatedMethod.AppendCopiedInstruction(instruction);
					}
					previousSequencePoint = new CilSequencePoint?(sequencePoint);
				}
				else
				{
					this.manipulatedMethod.AppendCopiedInstruction(instruction);
				}
				// A tail-prefixed call cannot sit inside the protected region that timing mode
				// builds, so that mode gives up; otherwise instrumentation stops for the remaining
				// instructions.
				if (instruction.OpCode == OpCodes.Tail)
				{
					if (this.instrumentForPerformanceMeasurement)
					{
						return InstrumentationResult.UseSimplerApproach;
					}
					this.canInstrument = false;
				}
				this.manipulatedMethod.MapInstructionFromSourceBufferToTargetOffset(instruction.Address.Offset, targetOffset);
			}
			return InstrumentationResult.Success;
		}
		
		/// <summary>
		/// Only a plain Call with a MemberRef token at the configured table index matches; callvirt
		/// is not checked.
		/// </summary>
		private bool IsMemberRefMethodCall(CilInstruction instruction)
		{
			return instruction.OpCode == OpCodes.Call && instruction.GetOperandAsToken().TokenType == TokenType.MemberRef && instruction.GetOperandAsToken().TableIndex == this.typeMockStartRecordingMemberRefTableIndex;
		}
		
		/// <summary>
		/// The argument is a marker index from the line map, not a raw source line.
		/// </summary>
		private void MarkLineStart(int line)
		{
			if (this.instrumentForPerformanceMeasurement)
			{
				this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
				this.manipulatedMethod.AppendInstructionOperand(this.componentId);
				this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
				this.manipulatedMethod.AppendInstructionOperand((uint)line);
				this.manipulatedMethod.AppendInstruction(OpCodes.Ldloca);
				this.manipulatedMethod.AppendInstructionOperand(this.entryProbeLocalSlot);
				this.manipulatedMethod.AppendInstruction(OpCodes.Ldloca);
				this.manipulatedMethod.AppendInstructionOperand(this.exitProbeLocalSlot);
				this.manipulatedMethod.AppendInstruction(OpCodes.Call);
				this.manipulatedMethod.AppendInstructionOperand(this.importedRuntimeAssembly.MarkTestLineStartMethodToken);
				return;
			}
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
			this.manipulatedMethod.AppendInstructionOperand(this.componentId);
			this.manipulatedMethod.AppendInstruction(OpCodes.Ldc_I4);
			this.manipulatedMethod.AppendInstructionOperand((uint)line);
			this.manipulatedMethod.AppendInstruction(OpCodes.Call);
			this.manipulatedMethod.AppendInstructionOperand(this.importedRuntimeAssembly.MarkCodeCoverageMethodToken);
		}
		
		/// <summary>
		/// Sizes the body and copies the original handlers, adjusted by the finally offset; it adds
		/// the wrapping finally only if CreateFinalisationBlock ran.
		/// </summary>
		public void CompleteMethodInstrumentation(ushort stackSizeIncrease)
		{
			this.manipulatedMethod.SetMethodSizes();
			if (this.method.Body.HasExceptionHandlers)
			{
				foreach (CilExceptionHandler current in this.method.Body.ExceptionHandlers)
				{
					this.manipulatedMethod.AddCopiedExceptionHandler(current, this.firstInstructionOffsetAfterMethodBody);
				}
			}
			if (this.firstInstructionOffsetAfterMethodBody.HasValue)
			{
				// Offset 0 maps to itself, so only a constructor's later try start needs
				// translating to the target layout.
				if (this.tryStartOffset.Value > 0u)
				{
					this.tryStartOffset = new uint?(this.manipulatedMethod.GetTargetInstructionOffsetFromSourceInstructionOffset(this.tryStartOffset.Value));
				}
				// For example, a try start of 0, a handler start of 100 and totalSize 120 give a
				// try length of 100 and a handler length of 20.
				this.manipulatedMethod.AddExceptionHandler(new CilAdjustedExceptionHandler(CilExceptionHandlerType.Finally, this.tryStartOffset.Value, this.firstInstructionOffsetAfterMethodBody.Value - this.tryStartOffset.Value, this.firstInstructionOffsetAfterMethodBody.Value, this.totalSize - this.firstInstructionOffsetAfterMethodBody.Value, 0u));
				int i;
				for (i = 0; i < this.returnRewritePositions.Count; i++)
				{
					uint num = this.returnRewritePositions.RewritePositions[i];
					// Leave operands are relative to the end of their 4-byte operand: an operand
					// at 40 with totalSize 120 becomes 120 - 44 = 76.
					this.manipulatedMethod.RewriteReplacementDataAtPosition(num, this.totalSize - (num + 4u));
				}
			}
			this.manipulatedMethod.Complete(stackSizeIncrease);
		}
		
		private CilMethodReplacementOperation manipulatedMethod;
		
		private CilMethodDefinition method;
		
		private ImportedNCrunchRuntimeAssembly importedRuntimeAssembly;
		
		private MethodReturnRewritePositions returnRewritePositions;
		
		private ushort entryProbeLocalSlot;
		
		private ushort exitProbeLocalSlot;
		
		private uint componentId;
		
		/// <summary>
		/// Return-value local, created lazily only when a value must be stored.
		/// </summary>
		private ushort? valueVariable;
		
		private bool instrumentForPerformanceMeasurement;
		
		private bool returnsValue;
		
		/// <summary>
		/// Becomes false after a tail prefix; later instructions are copied without markers.
		/// </summary>
		private bool canInstrument;
		
		private uint typeMockStartRecordingMemberRefTableIndex;
		
		/// <summary>
		/// Null until CreateFinalisationBlock runs; also marks the end of the try region.
		/// </summary>
		private uint? firstInstructionOffsetAfterMethodBody;
		
		private uint totalSize;
		
		private uint? tryStartOffset;
		
		private ICilSequencePointHandler sequencePointHandler;
	}
}
