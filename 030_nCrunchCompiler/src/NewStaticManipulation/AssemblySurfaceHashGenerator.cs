/*
 * Folds an assembly's visible surface into one 64-bit FNV hash. For each type it adds the type id,
 * flags, resolved base type, selected methods and fields, and interface and generic-parameter
 * hashes. ComputeHashForAssembly first sets isAttributeAvailable, which the three Is...Ignored
 * checks read. When the module references DebuggableAttribute, more types and members are hashed.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.NewStaticManipulation
{
  public struct AssemblySurfaceHashGenerator
  {
    /// <summary>
    /// Meaningful only after ComputeHashForAssembly has set it for the current assembly.
    /// </summary>
    private bool isAttributeAvailable;
    private static readonly ulong DebuggableAttributeTypeId = CilTypeIdGenerator.GenerateTypeId(@"System.Diagnostics.DebuggableAttribute", @"mscorlib");

    public ulong ComputeHashForAssembly(CilAssembly assembly)
    {
      this.isAttributeAvailable = assembly.Module.TypeRefTable.GetTypeReferenceById(AssemblySurfaceHashGenerator.DebuggableAttributeTypeId).HasValue;
      FNV64 hash = new FNV64(2166136261UL);
      foreach (CilTypeDefinition type in assembly.Types)
      {
        // A CilAssemblyNotFoundException stops the rest of that type, but whatever it already
        // added stays in the hash.
        try
        {
          this.CalculateHashForType(type, ref hash);
        }
        catch (CilAssemblyNotFoundException)
        {
        }
      }
      return hash.Value;
    }

    private void CalculateHashForType(CilTypeDefinition typeDefinition, ref FNV64 hash)
    {
      if (this.IsTypeIgnored(typeDefinition))
        return;
      hash.AddToHash(typeDefinition.GetId());
      hash.AddToHash((uint) typeDefinition.Flags);
      // Only a base type that resolves to a definition is hashed. Otherwise nothing is added for
      // it.
      CilTypeDefinition? cilTypeDefinition = typeDefinition.ResolveBaseType();
      if (cilTypeDefinition.HasValue)
        hash.AddToHash(cilTypeDefinition.Value.GetId());
      foreach (CilMethodDefinition method in typeDefinition.Methods)
        this.CalculateHashForMethod2(method, ref hash);
      foreach (CilFieldDefinition field in typeDefinition.Fields)
        this.CalculateHashForField(field, ref hash);
      hash.AddToHash(typeDefinition.InterfaceImplementationHash);
      hash.AddToHash(typeDefinition.GenericParameterHash);
    }

    private void CalculateHashForField(CilFieldDefinition fieldDefinition, ref FNV64 hash)
    {
      if (this.IsFieldDefinitionIgnored(fieldDefinition))
        return;
      fieldDefinition.Name.Hash(ref hash);
      // Casting to ushort first means only the low 16 bits of the flags reach the hash.
      hash.AddToHash((uint) (ushort) fieldDefinition.Flags);
      hash.AddToHash(fieldDefinition.Signature.GetId());
      CilConstantValue? constantValue = fieldDefinition.ConstantValue;
      if (!constantValue.HasValue)
        return;
      constantValue.Value.Hash(ref hash);
    }

    private void CalculateHashForMethod2(CilMethodDefinition methodDefinition, ref FNV64 hash)
    {
      if (this.IsMethodDefinitionIgnored(methodDefinition))
        return;
      hash.AddToHash(methodDefinition.GetPartialId());
      hash.AddToHash((ushort) methodDefinition.Flags);
      hash.AddToHash(methodDefinition.GenericParameterHash);
      // Parameters without a constant value add nothing, so only default values are hashed here.
      foreach (CilParam param in methodDefinition.ParamList)
      {
        CilConstantValue? constantValue = param.ConstantValue;
        if (constantValue.HasValue)
          constantValue.Value.Hash(ref hash);
      }
    }

    private bool IsTypeIgnored(CilTypeDefinition typeDefinition)
    {
      if (this.isAttributeAvailable)
        return false;
      // The low three bits are the ECMA-335 visibility. With the attribute absent, 1 (public), 2
      // (nested public) and 3 through 7 are kept, and only 0 (not public) is ignored.
      uint num = (uint) typeDefinition.Flags & 7U;
      if (num == 1U || num == 2U)
        return false;
      return num == 0U;
    }

    private bool IsFieldDefinitionIgnored(CilFieldDefinition fieldDefinition)
    {
      // The low three bits are the member access. 6 (public) and 4 (family) are always hashed and
      // 1 (private) never is. Others, such as 3 (assembly), are hashed only when the attribute
      // reference exists.
      uint num = (uint) (ushort) fieldDefinition.Flags & 7U;
      if (num == 6U || num == 4U)
        return false;
      if (num == 1U)
        return true;
      return !this.isAttributeAvailable;
    }

    private bool IsMethodDefinitionIgnored(CilMethodDefinition methodDefinition)
    {
      // Same access rule as for fields.
      uint num = (uint) (ushort) methodDefinition.Flags & 7U;
      if (num == 6U || num == 4U)
        return false;
      if (num == 1U)
        return true;
      return !this.isAttributeAvailable;
    }
  }
}
