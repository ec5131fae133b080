/*
 * Reads one row of the module's custom attribute metadata table at a fixed address and resolves
 * what that row refers to. The row holds the parent coded index, then the constructor coded index,
 * then a blob heap index. Each later column's address is the row address plus the sizes of the
 * earlier columns, as reported by Module. Every resolver goes through
 * ResolveAttributeConstructorMemberValue, which picks the MemberRef or MethodDef table from the
 * constructor index's tag and hands the row to one of two callbacks. GetValue pairs the
 * constructor signature with the value blob so the arguments can be decoded.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.CustomAttributes
{
	public struct CilCustomAttribute
	{
		/// <summary>
		/// Start of the row in the module's raw data; every column read is an offset from it.
		/// </summary>
		private readonly CilAddress _rowAddress;
		public readonly CilModule Module;

		public CilCustomAttribute(CilAddress rowAddress, CilModule module)
		{
			_rowAddress = rowAddress;
			Module = module;
		}

		public CilHasCustomAttributeCodedIndex Parent
		{
			get { return new CilHasCustomAttributeCodedIndex(Module.ReadCodedIndex(_rowAddress, CilCodedIndexType.HasCustomAttribute)); }
		}

		public CilCustomAttributeTypeCodedIndex TypeConstructor
		{
			get
			{
				// The constructor column follows the parent column, whose width depends on table
				// sizes, so that width is added instead of a constant.
				var address = _rowAddress + Module.GetCodedIndexSize(CilCodedIndexType.HasCustomAttribute);
				return new CilCustomAttributeTypeCodedIndex(Module.ReadCodedIndex(address, CilCodedIndexType.CustomAttributeType));
			}
		}

		/// <summary>
		/// Constructors declared in this module come from MethodDefTable and ones declared
		/// elsewhere from MemberRefTable; the first callback receives MethodDef rows, the second
		/// MemberRef rows.
		/// </summary>
		private T ResolveAttributeConstructorMemberValue<T>(Func<CilMethodDefinition,T> localMemberValueRetriever, Func<CilMemberReference,T> referencedMemberValueRetriever)
		{
			var typeConstructor = TypeConstructor;

			if (typeConstructor.ParentType == CilCustomAttributeTypeType.MemberRef)
				return referencedMemberValueRetriever(Module.MemberRefTable.GetRowByIndex(typeConstructor.TableIndex));
			
			return localMemberValueRetriever(Module.MethodDefTable.GetRowByIndex(typeConstructor.TableIndex));
		}

		public ulong GetAttributeTypeId()
		{
			return ResolveAttributeConstructorMemberValue(m => m.ResolveDeclaringType().GetId(), r => r.GetReferencedTypeId());
		}

		public ulong GetAttributeTypeImpactId()
		{
			return ResolveAttributeConstructorMemberValue(m => m.ResolveDeclaringType().GetImpactId(), r => r.GetReferencedTypeImpactId());
		}

		public CilTypeDefinition ResolveAttributeType()
		{
			return ResolveAttributeConstructorMemberValue(m => m.ResolveDeclaringType(), r => r.ResolveDeclaringType());
		}

		/// <summary>
		/// Valid only for MemberRef constructors, whose declaring type can be a type spec such as a
		/// generic instance; a MethodDef constructor raises NotSupportedException carrying its tag
		/// name.
		/// </summary>
		public CilTypeSignature ResolveGenericTypeInstanceSignature()
		{
			var typeConstructor = TypeConstructor;

			if (typeConstructor.ParentType != CilCustomAttributeTypeType.MemberRef)
				throw new NotSupportedException(typeConstructor.ParentType.ToString());

			var memberRef = Module.MemberRefTable.GetRowByIndex(typeConstructor.TableIndex);

			return memberRef.ResolveDeclaringTypeSpec();
		}

		public CilMethodDefinition ResolveConstructor()
		{
			return ResolveAttributeConstructorMemberValue(m => m, r => r.ResolveMethodDefinition());
		}

		public CilCustomAttributeValue GetValue()
		{
			// The constructor signature is needed later to know the count and types of the fixed
			// arguments stored in the blob.
			var signature = ResolveAttributeConstructorMemberValue(m => m.Signature, r => r.Signature);

			// The third column is a blob heap index, located after both coded index columns.
			CilAddress customAttributeBlobAddress = Module.ReadBlobAsAddress(_rowAddress + Module.GetCodedIndexSize(CilCodedIndexType.HasCustomAttribute) + Module.GetCodedIndexSize(CilCodedIndexType.CustomAttributeType));
			// A blob starts with a compressed length, which is skipped so the value address points
			// at the blob content.
			customAttributeBlobAddress.AdvanceOverCompressedUInt32();

			return new CilCustomAttributeValue(customAttributeBlobAddress, signature, this);
		}

		// ReSharper disable once UnusedMember.Global
		public void DumpAsText(CilTextDumpOperation dumpOperation)
		{
			// Declares the row's three columns as labelled data ranges, using the same order and
			// widths as the accessors.
			dumpOperation.DeclareDataRange(_rowAddress, Module.GetCodedIndexSize(CilCodedIndexType.HasCustomAttribute), "Parent: Row " + Parent.TableIndex + " in " + Parent.ParentType);
			dumpOperation.DeclareDataRange(_rowAddress + Module.GetCodedIndexSize(CilCodedIndexType.HasCustomAttribute), Module.GetCodedIndexSize(CilCodedIndexType.CustomAttributeType), "Type Constructor: Row " + TypeConstructor.TableIndex + " in " + TypeConstructor.ParentType);
			var valueAddress = _rowAddress + Module.GetCodedIndexSize(CilCodedIndexType.HasCustomAttribute) + Module.GetCodedIndexSize(CilCodedIndexType.CustomAttributeType);
			dumpOperation.DeclareDataRange(valueAddress, Module.BlobHeapIndexSize, "Blob reference (value) " + Module.ReadBlobAsAddress(valueAddress).Offset);
		}

		public override string ToString()
		{
			// Shows the declaring type name of the constructor, taken from the MethodDef or
			// MemberRef row the attribute points at.
			return ResolveAttributeConstructorMemberValue(m => m.ResolveDeclaringType().FullName, r => r.ResolveDeclaringTypeFullName());
		}
	}
}
