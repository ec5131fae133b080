/*
 * Wraps one MethodSpec table row, which pairs a MethodDefOrRef coded index naming a generic method
 * with a blob holding its type arguments. Most members decode TemplateMethod afresh and branch on
 * whether it points to the MemberRef or the MethodDef table. They then delegate name,
 * declaring-type and signature lookups to that row. ReturnType substitutes the instantiation's
 * type argument for a method generic parameter. GetId and GetImpactId hash the instantiation
 * together with the template method's own id.
 */
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
namespace nCrunch.Compiler.Cil.Methods
{
	public struct CilMethodSpec
	{
		public readonly CilAddress Address;
		public readonly CilModule Module;

		public CilMethodSpec(CilModule module, CilAddress rowAddress)
		{
			Address = rowAddress;
			Module = module;
		}

		public CilMethodDefOrRefCodedIndex TemplateMethod
		{
			// Decoded from the first field of the row on every access.
			get { return new CilMethodDefOrRefCodedIndex(Module.ReadCodedIndex(Address, CilCodedIndexType.MethodDefOrRef)); }
		}

		public CilMethodSpecSignature Instantiation
		{
			// The blob index follows the coded index in the row, so its offset is the coded-index
			// size for this module.
			get { return new CilMethodSpecSignature(Module, Module.ReadBlob(Address + Module.GetCodedIndexSize(CilCodedIndexType.MethodDefOrRef)).Data); }
		}

		public CilNullTerminatedString MemberName
		{
			get
			{
				if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
					return Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex).MemberName;

				return Module.MethodDefTable.GetRowByIndex(TemplateMethod.TableIndex).Name;
			}
		}

		public CilTypeDefinition ResolveDeclaringType()
		{
			if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
				return Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveDeclaringType();

			return Module.MethodDefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveDeclaringType();
		}

		public CilNullTerminatedString ResolveDeclaringTypeShortName()
		{
			if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
				return Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveDeclaringTypeShortName();

			return Module.MethodDefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveDeclaringType().Name;
		}

		public string ResolveDeclaringTypeFullName()
		{
			if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
				return Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveDeclaringTypeFullName();

			return Module.MethodDefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveDeclaringType().FullName;
		}

		public CilMethodDefinition ResolveTemplateMethod()
		{
			if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
				return Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex).ResolveMethodDefinition();

			return Module.MethodDefTable.GetRowByIndex(TemplateMethod.TableIndex);
		}

		/// <summary>
		/// Returns a signature only when the template is a MemberRef whose parent is a TypeSpec;
		/// MethodDef templates and other parents give null.
		/// </summary>
		public CilTypeSignature? TryGetTemplateMethodDeclaringTypeSignature()
		{
			if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
			{
				var memberRef = Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex);
				if (memberRef.ReferencedType.ParentType == CilMemberRefParentType.TypeSpec)
					return memberRef.GetReferencedTypeAsTypeSignature();
			}

			return null;
		}

		public CilMethodSignature TemplateMethodSignature
		{
			get
			{
				if (TemplateMethod.ParentType == CilMethodDefOrRefType.MemberRef)
					return Module.MemberRefTable.GetRowByIndex(TemplateMethod.TableIndex).Signature;

				return Module.MethodDefTable.GetRowByIndex(TemplateMethod.TableIndex).Signature;
			}
		}

		public CilTypeSignature ReturnType
		{
			get
			{
				var baseSignatureType = TemplateMethodSignature.ReturnType;
				// MVar marks a method generic parameter, and its number selects the type argument.
				// A template returning !!1 instantiated with <string, int> returns int.
				if (baseSignatureType.SignatureType == CecilCode.ElementType.MVar)
					return Instantiation.GetTypeSignatureAtIndex(baseSignatureType.GetGenericParameterNumber());

				return baseSignatureType;
			}
		}

		public ulong GetId()
		{
			// The instantiation id is hashed first, then the template row's id; a parent type
			// matching neither case adds nothing.
			var hash = new FNV64(2166136261L);

			hash.AddToHash(Instantiation.GetId());

			var templateMethod = TemplateMethod;
			switch (templateMethod.ParentType)
			{
				case CilMethodDefOrRefType.MethodDef:
					hash.AddToHash(Module.MethodDefTable.GetRowByIndex(templateMethod.TableIndex).GetId());
					break;

				case CilMethodDefOrRefType.MemberRef:
					hash.AddToHash(Module.MemberRefTable.GetRowByIndex(templateMethod.TableIndex).GetId());
					break;
			}

			return hash.Value;
		}

		public ulong GetImpactId()
		{
			// Same order as GetId, but built from impact ids on both parts.
			var hash = new FNV64(2166136261L);

			hash.AddToHash(Instantiation.GetImpactId());

			var templateMethod = TemplateMethod;
			switch (templateMethod.ParentType)
			{
				case CilMethodDefOrRefType.MethodDef:
					hash.AddToHash(Module.MethodDefTable.GetRowByIndex(templateMethod.TableIndex).GetImpactId());
					break;

				case CilMethodDefOrRefType.MemberRef:
					hash.AddToHash(Module.MemberRefTable.GetRowByIndex(templateMethod.TableIndex).GetImpactId());
					break;
			}

			return hash.Value;
		}

		public override string ToString()
		{
			var result = new StringBuilder();

			result.Append(ReturnType + " ");
			result.Append(ResolveDeclaringTypeFullName() + "::");
			result.Append(MemberName + "(");

			var isFirst = true;
			// Parameters come from the template signature, so generic parameters print as written
			// there, while the return type above is substituted.
			foreach (var parameter in TemplateMethodSignature.Parameters)
			{
				if (isFirst)
					isFirst = false;
				else
					result.Append(", ");

				result.Append(parameter.ToString());
			}
			result.Append(")");

			return result.ToString();
		}
	}
}
