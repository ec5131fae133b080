using System;
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.StaticManipulation
{
    /// <summary>
    /// This hash is a version of an API surface hash that ignores anything that's "internal" in scope. This hash is used
    /// to determine who gets rebuilt when an assembly is rebuilt; only things that reference the APIs of the modified assembly
    /// are downstream. This means that when you make changes to an assembly to do something that doesn't affect the API, you
    /// don't have to rebuild the whole solution downstream.
    /// </summary>
    public struct AssemblySurfaceHashGenerator
    {
        public ulong ComputeHashForAssembly(CilAssembly assembly)
        {
            // If the assembly references InternalsVisibleToAttribute, internal members may be seen
            // by friend assemblies, so they count as surface and must be hashed.
            _internalsVisible = assembly.Module.TypeRefTable
                .GetTypeReferenceById(_internalsVisibleToAttributeTypeId).HasValue;

            // All types feed one running hash, so type order and the order of values within each
            // type decide the result.
            var hash = new FNV64(2166136261ul);

            foreach (var type in assembly.Types)
            {
                try
                {
                    hashType(type, ref hash);
                }
                catch (CilAssemblyNotFoundException)
                {
                    //If we can't resolve a type, just bail out on that type. This can only exist in a bad scenario.
                }
            }

            return hash.Value;
        }

        private void hashType(CilTypeDefinition type, ref FNV64 hash)
        {
            // A non-public type contributes nothing, not even its members, so changes inside it
            // never alter the hash.
            if (typeIsFullyInternal(type))
                return;

            hash.AddToHash(type.GetId());
            hash.AddToHash((uint)type.Flags);
            var baseType = type.ResolveBaseType();
            if (baseType != null)
                hash.AddToHash(baseType.Value.GetId());

            foreach (var method in type.Methods)
                hashMethod(method, ref hash);

            foreach (var field in type.Fields)
                hashField(field, ref hash);

            // Moving or adding hashed values changes every existing hash and forces dependent
            // rebuilds once.
            hash.AddToHash(type.InterfaceImplementationHash);

            //This must be hashed last so that we don't break compatibility with previous releases that didn't hash this value
            hash.AddToHash(type.GenericParameterHash);
        }

        private void hashField(CilFieldDefinition field, ref FNV64 hash)
        {
            if (fieldIsFullyInternal(field))
                return;

            field.Name.Hash(ref hash);
            hash.AddToHash((uint)field.Flags);
            hash.AddToHash(field.Signature.GetId());
            // Fields without a constant add nothing here, so adding a constant to a field changes
            // the hash.
            field.ConstantValue?.Hash(ref hash);
        }

        private void hashMethod(CilMethodDefinition method, ref FNV64 hash)
        {
            if (methodIsFullyInternal(method))
                return;

            hash.AddToHash(method.GetPartialId());
            hash.AddToHash((ushort)method.Flags);

            hash.AddToHash(method.GenericParameterHash);

            foreach (var param in method.ParamList)
                param.ConstantValue?.Hash(ref hash);
        }

        private bool typeIsFullyInternal(CilTypeDefinition type)
        {
            if (_internalsVisible)
                return false;

            // The low three bits hold the visibility. Nested non-public kinds fall through and
            // return false, so they are still hashed.
            var flags = (TypeAttributes)((uint)type.Flags & 0x7);
            if (flags == TypeAttributes.Public || flags == TypeAttributes.NestedPublic)
                return false;

            return flags == TypeAttributes.NotPublic;
        }

        //internal works out the same all the time
        private bool fieldIsFullyInternal(CilFieldDefinition field)
        {
            var flags = (FieldAttributes)((ushort)field.Flags & 0x7);
            if (flags == FieldAttributes.Public)
                return false;

            if (flags == FieldAttributes.Family)
                return false;

            // Private members are never visible outside the type, even to friend assemblies.
            // Assembly, FamANDAssem and FamORAssem depend on whether InternalsVisibleTo is
            // referenced.
            if (flags == FieldAttributes.Private)
                return true;

            if (_internalsVisible)
                return false;

            return true;
        }

        //internal works out the same all the time
        private bool methodIsFullyInternal(CilMethodDefinition method)
        {
            var flags = (MethodAttributes)((ushort)method.Flags & 0x7);
            if (flags == MethodAttributes.Public)
                return false;

            if (flags == MethodAttributes.Family)
                return false;

            if (flags == MethodAttributes.Private)
                return true;

            if (_internalsVisible)
                return false;

            return true;
        }

        private static readonly ulong _internalsVisibleToAttributeTypeId = CilTypeIdGenerator.GenerateTypeId("System.Runtime.CompilerServices", "InternalsVisibleToAttribute");
        /// <summary>
        /// Set at the start of each ComputeHashForAssembly call and read by the visibility checks.
        /// </summary>
        private bool _internalsVisible;
    }
}
