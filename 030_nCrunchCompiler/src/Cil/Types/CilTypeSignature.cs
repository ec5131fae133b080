/*
 * Wraps a position in a metadata blob that holds an ECMA-335 type signature, plus the module whose
 * tables its coded TypeDefOrRef indexes point into, and decodes it on demand by reading the
 * leading element-type byte and walking the compressed integers and nested signatures after it.
 * SizeInBytes is the backbone: every walk over a generic instantiation, array or modifier uses it
 * to step from one nested signature to the next, so it must agree with the layout the other
 * members assume. On top of that the struct answers classification questions, resolves names,
 * namespaces, definitions and declaring assemblies through the module's TypeDef and TypeRef
 * tables, and computes structural hashes. It also rewrites signatures into buffers in three ways:
 * into another assembly with type references re-registered, unchanged within the same assembly, or
 * with generic parameters replaced by the arguments of a type or method instantiation.
 */
using System;
using System.Linq;
using System.Text;
using nCrunch.Common;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Manipulation;

namespace nCrunch.Compiler.Cil.Types
{
	/// <summary>
	/// A lightweight view over signature bytes; nothing is parsed up front, and every member
	/// re-reads the bytes at Address each time it is called, building nested views at inner offsets
	/// as it recurses.
	/// </summary>
	public struct CilTypeSignature
	{
		/// <summary>
		/// Points at the element-type byte that starts the signature; the kind-specific data always
		/// begins at Address + 1, which is why most members start their cursor there.
		/// </summary>
		public readonly CilAddress Address;
		/// <summary>
		/// Module whose TypeDef, TypeRef and AssemblyRef tables give meaning to the coded indexes
		/// inside the signature; every nested signature built while walking is given this same
		/// module.
		/// </summary>
		public readonly CilModule Module;

		public CilTypeSignature(CilAddress address,CilModule module)
		{
			Address = address;
			Module = module;
		}

		/// <summary>
		/// The leading byte cast to ElementType; each switch below branches on it, and values a
		/// member does not list fall to that member's default case.
		/// </summary>
		public ElementType SignatureType
		{
			get { return (ElementType)Address.ReadByte(); }
		}

		/// <summary>
		/// Covers both general multi-dimensional arrays and single-dimension zero-based arrays,
		/// which differ in layout but both start with their element type at Address + 1.
		/// </summary>
		public bool IsArray
		{
			get
			{
				var type = (ElementType) Address.ReadByte();
				return type == ElementType.Array || type == ElementType.SzArray;
			}
		}

	    /// <summary>
	    /// True for value types and for generic parameters, since a Var or MVar may be instantiated
	    /// with a value type. For a generic instantiation the byte right after the GenericInst
	    /// marker says whether the template is a class or a value type, so a class instantiation
	    /// returns false and a value-type instantiation returns true.
	    /// </summary>
	    public bool BoxingRequired
	    {
	        get
	        {
                switch (SignatureType)
                {
                    case ElementType.GenericInst:
                        return (Address + 1).ReadByte() == (byte)ElementType.ValueType;
                    case ElementType.Var:
                    case ElementType.MVar:
                    case ElementType.ValueType:
                        return true;
                    default:
                        return false;
                }
	        }
	    }

	    /// <summary>
	    /// Decides by-ref-like status from the type the signature names: a plain class or value
	    /// type asks its coded index, an instantiation asks its template, and custom modifiers are
	    /// skipped so the modified type decides. Every other kind, including arrays, pointers and
	    /// generic parameters, returns false.
	    /// </summary>
	    public bool IsByRefLike
	    {
	        get
	        {
                // Points just past the element-type byte, where the coded index or the modifier's
                // index sits for the kinds handled below.
                var cursor = Address + 1;
	            switch (SignatureType)
	            {
	                case ElementType.ValueType:
	                case ElementType.Class:
	                    {
                            var typeIndex = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
	                        return typeIndex.IsByRefLike(Module);
	                    }
                    case ElementType.GenericInst:
						// The template index sits one byte further on, after the class/value-type
						// marker, which GetGenericTemplateType skips.
						return GetGenericTemplateType().IsByRefLike(Module);
	                case ElementType.CModReqD:
	                case ElementType.CModOpt:
	                    {
                            // Skips the modifier's own coded index so the recursive view starts at
                            // the modified type.
                            cursor.AdvanceOverCompressedUInt32();
	                        return new CilTypeSignature(cursor, Module).IsByRefLike;
	                    }
	                default:
	                    return false;
	            }
	        }
	    }

        /// <summary>
        /// Lists the kinds whose values are object references, value types, arrays or generic
        /// parameters; pointers, by-refs and the numeric, boolean, char and string kinds all return
        /// false here.
        /// </summary>
        public bool CastRequired
        {
            get
            {
                switch (SignatureType)
                {
                    case ElementType.ValueType:
                    case ElementType.Class:
                    case ElementType.Var:
                    case ElementType.Array:
                    case ElementType.GenericInst:
                    case ElementType.Object:
                    case ElementType.SzArray:
                    case ElementType.MVar:
                    case ElementType.Boxed:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Groups kinds fully described by their single leading byte; each one listed as true has
        /// SizeInBytes 1, which CopyComplexSignatureWithinAssembly relies on when it writes only
        /// that byte.
        /// </summary>
        public bool IsPrimitive
        {
            get
            {
                switch (SignatureType)
                {
                    case ElementType.I:
                    case ElementType.U:
                    case ElementType.Object:
                    case ElementType.Boxed:
                    case ElementType.Void:
                    case ElementType.Boolean:
                    case ElementType.Char:
                    case ElementType.I1:
                    case ElementType.U1:
                    case ElementType.I2:
                    case ElementType.U2:
                    case ElementType.I4:
                    case ElementType.U4:
                    case ElementType.I8:
                    case ElementType.U8:
                    case ElementType.R4:
                    case ElementType.R8:
                    case ElementType.String:
                        return true;
					// These kinds carry further data after the element byte and are reported as
					// not primitive, the same result the default case gives.
					case ElementType.Ptr:
					case ElementType.ByRef:
					case ElementType.ValueType:
					case ElementType.Class:
					case ElementType.Var:
					case ElementType.Array:
					case ElementType.GenericInst:
					case ElementType.TypedByRef:
					case ElementType.FnPtr:
						return false;
                default:
                    return false;
                }
            }
        }

        /// <summary>
        /// Translates one coded TypeDefOrRef index into the target assembly: the source index is
        /// resolved against Module, registered through the manipulation operation, and the returned
        /// row is written back as a compressed coded index.
        /// </summary>
        void copyTypeDefOrRef(CilManipulationBuffer blobBuffer,CilManipulationOperation manipulationOperation,CilAddress signatureAddress)
        {
            // Reads without advancing, so callers that continue walking past this index must
            // advance the cursor themselves.
            var index = new CilTypeDefOrRefIndex(signatureAddress.ReadCompressedUInt32());
            var newIndex = manipulationOperation.AddTypeReference(index, Module);
            // The rewritten index is always encoded with TypeRef scope, whatever scope the source
            // index had, because the returned row number is used as a TypeRef row.
            blobBuffer.WriteCompressedUInt32(new CilTypeDefOrRefIndex(newIndex, CilTypeDefOrRefIndexType.TypeRef).CodedIndex);
        }

        /// <summary>
        /// Walks the same layout as CopyIntoTargetAssembly but writes nothing; it only registers
        /// every referenced type with the manipulation operation, so a later copy finds those
        /// references already added.
        /// </summary>
        public void EnsureTypesAreImportedIntoTargetAssembly(CilManipulationOperation manipulationOperation)
        {
            var cursor = Address + 1;
            switch (SignatureType)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    // Registers the referenced type; the cursor advance is not used afterwards
                    // because this case ends here.
                    manipulationOperation.AddTypeReference(new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance()), Module);
                    break;
                case ElementType.GenericInst:
                    {
                        // Steps over the class/value-type marker byte so the cursor lands on the
                        // template's coded index.
                        cursor.Advance(1);

                        var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance());
                        manipulationOperation.AddTypeReference(index, Module);

                        // Argument count; each argument is a complete nested signature, so the
                        // loop recurses and then moves by that argument's SizeInBytes to reach the
                        // next.
                        var types = cursor.ReadCompressedUInt32AndAdvance();
                        for (var n = 0; n < types; n++)
                        {
                            var argTypeSignature = new CilTypeSignature(cursor, Module);
                            argTypeSignature.EnsureTypesAreImportedIntoTargetAssembly(manipulationOperation);
                            cursor.Advance(argTypeSignature.SizeInBytes);
                        }
                        break;
                    }
                case ElementType.Ptr:
                case ElementType.ByRef:
                case ElementType.SzArray:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    // These kinds wrap exactly one nested signature right after the element byte,
                    // so importing that inner signature covers everything they reference.
                    new CilTypeSignature(cursor, Module).EnsureTypesAreImportedIntoTargetAssembly(manipulationOperation);
                    break;
                case ElementType.Var:
                case ElementType.Array:
                case ElementType.FnPtr:
                case ElementType.MVar:
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                case ElementType.Enum:
                    // Signatures containing any of these kinds make the walk throw rather than
                    // register anything.
                    throw new NotImplementedException();
                case ElementType.Void:
                case ElementType.Boolean:
                case ElementType.Char:
                case ElementType.I1:
                case ElementType.U1:
                case ElementType.I2:
                case ElementType.U2:
                case ElementType.I4:
                case ElementType.U4:
                case ElementType.I8:
                case ElementType.U8:
                case ElementType.R4:
                case ElementType.R8:
                case ElementType.String:
                case ElementType.TypedByRef:
                case ElementType.I:
                case ElementType.U:
                case ElementType.Object:
                case ElementType.Type:
                case ElementType.Boxed:
                    // Built-in kinds reference no TypeDef or TypeRef row, so nothing needs
                    // importing.
                    break;
                default:
                    throw new NotSupportedException("ElementType." + SignatureType + " does not describe a valid type signature");
            }
        }

        /// <summary>
        /// Writes a copy of this signature into the blob buffer with every TypeDefOrRef index
        /// replaced by a TypeRef row registered in the target assembly. The element byte is written
        /// first, then the kind-specific data is copied or rewritten recursively, so the output has
        /// the same shape as the input.
        /// </summary>
        public void CopyIntoTargetAssembly(CilManipulationBuffer blobBuffer,CilManipulationOperation manipulationOperation)
        {
            var signatureType = SignatureType;
            // Written before the switch so each case only appends what follows the element byte;
            // the throwing cases still leave this byte written in the buffer.
            blobBuffer.WriteByte((byte)signatureType);

            var cursor = Address + 1;
            switch (signatureType)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    copyTypeDefOrRef(blobBuffer, manipulationOperation, cursor);
                    break;
                case ElementType.GenericInst:
                    {
                        // Copies the class/value-type marker unchanged and moves past it.
                        blobBuffer.WriteByte(cursor.ReadByteAndAdvance());

                        // copyTypeDefOrRef reads at the cursor without moving it, so the explicit
                        // advance on the next line is what brings the cursor to the argument
                        // count.
                        copyTypeDefOrRef(blobBuffer, manipulationOperation, cursor);
                        cursor.AdvanceOverCompressedUInt32();

                        var types = cursor.ReadCompressedUInt32AndAdvance();
                        // The count is written unchanged; the rewritten arguments may differ in
                        // size from the source ones, which is why each source argument is stepped
                        // over by its own SizeInBytes.
                        blobBuffer.WriteCompressedUInt32(types);
                        for (var n = 0; n < types; n++)
                        {
                            var argTypeSignature = new CilTypeSignature(cursor, Module);
                            argTypeSignature.CopyIntoTargetAssembly(blobBuffer, manipulationOperation);
                            cursor.Advance(argTypeSignature.SizeInBytes);
                        }
                        break;
                    }
                case ElementType.Ptr:
                case ElementType.ByRef:
                case ElementType.SzArray:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    // Wrapper kinds copy their single inner signature recursively after the
                    // already-written element byte.
                    new CilTypeSignature(cursor, Module).CopyIntoTargetAssembly(blobBuffer, manipulationOperation);
                    break;
                case ElementType.Var:
                case ElementType.Array:
                case ElementType.FnPtr:
                case ElementType.MVar:
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                case ElementType.Enum:
                    throw new NotImplementedException();
                case ElementType.Void:
                case ElementType.Boolean:
                case ElementType.Char:
                case ElementType.I1:
                case ElementType.U1:
                case ElementType.I2:
                case ElementType.U2:
                case ElementType.I4:
                case ElementType.U4:
                case ElementType.I8:
                case ElementType.U8:
                case ElementType.R4:
                case ElementType.R8:
                case ElementType.String:
                case ElementType.TypedByRef:
                case ElementType.I:
                case ElementType.U:
                case ElementType.Object:
                case ElementType.Type:
                case ElementType.Boxed:
                    break;
                default:
                    throw new NotSupportedException("ElementType." + SignatureType + " does not describe a valid type signature");
            }
        }

        /// <summary>
        /// Writes a new signature in which generic parameters are replaced by the matching argument
        /// of the given type instantiation (Var) or method instantiation (MVar). When the relevant
        /// instantiation is null the parameter is kept as it is, so a partial resolution is
        /// possible. Everything else is copied, recursing through arrays, instantiations and
        /// wrapper kinds so nested parameters are replaced as well.
        /// </summary>
        public void ResolveGenericArgumentsIntoNewSignature(CilExpandableBuffer signatureBuffer,CilTypeSignature? typeInstantiation,CilMethodSpecSignature? methodInstantiation)
        {
            var signatureType = SignatureType;
            // The element byte is written first; the Var and MVar cases step back over it when
            // they substitute an argument.
            signatureBuffer.WriteByte((byte)signatureType);

            var cursor = Address + 1;
            switch (signatureType)
            {
                case ElementType.Var:
                {
                    var varIndex = cursor.ReadCompressedUInt32();

                    // Without a type instantiation the parameter stays open: the Var byte already
                    // written is followed by its unchanged number.
                    if (typeInstantiation == null)
                    {
                        signatureBuffer.WriteCompressedUInt32(varIndex);
                        break;
                    }

                    // Scans the instantiation's arguments in order until the position equals the
                    // parameter number; for example Var 1 against an instantiation with arguments
                    // (Int32, String) copies the String signature.
                    var activeVarIndex = 0;
                    foreach (var instantiationType in typeInstantiation.Value.GenericSignatureTypes)
                    {
                        if (activeVarIndex == varIndex)
                        {
							// Moves the write position back one byte so the copied argument
							// signature overwrites the Var byte already written instead of
							// following it.
							signatureBuffer.AdjustPosition(-1);
                            signatureBuffer.CopyBytes(instantiationType.Address, instantiationType.SizeInBytes);
                            return;
                        }
                        activeVarIndex++;
                    }

                    // Reached when the parameter number is at least the number of instantiation
                    // arguments.
                    throw new Exception("Generic type argument could not be resolved (index = " + varIndex + ")");
                }
                case ElementType.MVar:
                {
                    var varIndex = cursor.ReadCompressedUInt32();

                    if (methodInstantiation == null)
                    {
                        signatureBuffer.WriteCompressedUInt32(varIndex);
                        break;
                    }

                    // The method instantiation looks the argument up by position directly; the
                    // same step back over the MVar byte follows so the argument replaces it.
                    var instantiationType = methodInstantiation.Value.GetTypeSignatureAtIndex(varIndex);
					signatureBuffer.AdjustPosition(-1);
                    signatureBuffer.CopyBytes(instantiationType.Address, instantiationType.SizeInBytes);
                    return;
                }
                case ElementType.Array:
                {
                    var baseType = new CilTypeSignature(cursor, Module);
                    baseType.ResolveGenericArgumentsIntoNewSignature(signatureBuffer, typeInstantiation, methodInstantiation);

                    var baseTypeSize = baseType.SizeInBytes;
                    cursor.Advance(baseTypeSize);
                    // The bounds data is copied verbatim, and its length is whatever the original
                    // signature spans beyond its element byte and element type. For example ARRAY,
                    // Var 0, rank 2, no sizes, no lower bounds gives SizeInBytes 6 and
                    // baseTypeSize 2, so 6 - 2 - 1 = 3 bytes are copied.
                    var boundsBytesLeft = SizeInBytes - baseTypeSize - 1;
                    signatureBuffer.CopyBytes(cursor, boundsBytesLeft);
                    break;
                }
                case ElementType.GenericInst:
                {
                    signatureBuffer.WriteByte(cursor.ReadByteAndAdvance());

                    // The template's coded index is copied unchanged; only the arguments after it
                    // are resolved.
                    signatureBuffer.WriteCompressedUInt32(cursor.ReadCompressedUInt32AndAdvance());

                    var types = cursor.ReadCompressedUInt32AndAdvance();
                    signatureBuffer.WriteCompressedUInt32(types);
                    for (var n = 0; n < types; n++)
                    {
                        var argTypeSignature = new CilTypeSignature(cursor, Module);
                        argTypeSignature.ResolveGenericArgumentsIntoNewSignature(signatureBuffer, typeInstantiation, methodInstantiation);
                        cursor.Advance(argTypeSignature.SizeInBytes);
                    }
                    break;
	            }
                case ElementType.ValueType:
                case ElementType.Class:
                {
                    // Class and value-type references are copied unchanged because they contain no
                    // generic parameters.
                    var typeRefIndex = cursor.ReadCompressedUInt32();
                    signatureBuffer.WriteCompressedUInt32(typeRefIndex);
                    break;
                }
                case ElementType.Ptr:
                case ElementType.ByRef:
                case ElementType.SzArray:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    new CilTypeSignature(cursor, Module).ResolveGenericArgumentsIntoNewSignature(signatureBuffer, typeInstantiation, methodInstantiation);
                    break;
                case ElementType.FnPtr:
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                case ElementType.Enum:
                    // These kinds are copied byte for byte, so any generic parameters inside them
                    // are not replaced.
                    signatureBuffer.CopyBytes(cursor, SizeInBytes - 1);
                    break;
                case ElementType.Void:
                case ElementType.Boolean:
                case ElementType.Char:
                case ElementType.I1:
                case ElementType.U1:
                case ElementType.I2:
                case ElementType.U2:
                case ElementType.I4:
                case ElementType.U4:
                case ElementType.I8:
                case ElementType.U8:
                case ElementType.R4:
                case ElementType.R8:
                case ElementType.String:
                case ElementType.TypedByRef:
                case ElementType.I:
                case ElementType.U:
                case ElementType.Object:
                case ElementType.Type:
                case ElementType.Boxed:
                    break;
                default:
                    throw new NotSupportedException("ElementType." + SignatureType + " does not describe a valid type signature");
            }
        }

        /// <summary>
        /// True when a Var or MVar occurs anywhere inside the signature, found by recursing through
        /// wrappers, array element types, modified types and instantiation arguments. A plain Class
        /// or ValueType reference returns false even when it names a generic type.
        /// </summary>
        public bool ContainsGenericArguments
        {
            get
            {
                var cursor = Address + 1;
                switch (SignatureType)
                {
                    case ElementType.Ptr:
                    case ElementType.ByRef:
                    case ElementType.Array:
                    case ElementType.SzArray:
                    case ElementType.Sentinel:
                    case ElementType.Pinned:
                        // For both array kinds the element type starts right after the element
                        // byte, so the same recursion serves them and the wrappers.
                        return new CilTypeSignature(cursor, Module).ContainsGenericArguments;
                    case ElementType.CModReqD:
                    case ElementType.CModOpt:
                        return ModifiedType.ContainsGenericArguments;
                    case ElementType.GenericInst:
                        {
                            // Skips the class/value-type marker, then the template index below, to
                            // reach the argument count.
                            cursor.Advance(1);

                            cursor.AdvanceOverCompressedUInt32();

                            var types = cursor.ReadCompressedUInt32AndAdvance();
                            for (var n = 0; n < types; n++)
                            {
                                var argTypeSignature = new CilTypeSignature(cursor, Module);
                                // Stops at the first argument that contains a parameter; otherwise
                                // steps by that argument's size to the next one.
                                if (argTypeSignature.ContainsGenericArguments)
                                    return true;

                                cursor.Advance(argTypeSignature.SizeInBytes);
                            }
                            return false;
                        }
                    case ElementType.Var:
                    case ElementType.MVar:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Copies a signature for reuse in the same module: built-in kinds as their single byte,
        /// everything else as the raw bytes. Coded indexes are not rewritten, so the copy only
        /// keeps its meaning against this module's own tables.
        /// </summary>
        public void CopyComplexSignatureWithinAssembly(CilManipulationBuffer blobBuffer)
        {
            if (IsPrimitive)
            {
                blobBuffer.WriteByte((byte)SignatureType);
                return;
            }

            blobBuffer.CopyBytes(Address, SizeInBytes);
        }

        /// <summary>
        /// Returns the definition only for a Class or ValueType whose index points into this
        /// module's TypeDef table; TypeRef and TypeSpec indexes, instantiations and every other
        /// kind yield null.
        /// </summary>
        public CilTypeDefinition? TryResolveTypeDefinition()
        {
            var type = SignatureType;
            if (type != ElementType.Class && type != ElementType.ValueType)
                return null;

            var index = new CilTypeDefOrRefIndex((Address + 1).ReadCompressedUInt32());
            if (index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
                return Module.TypeDefTable.GetRowByIndex(index.TableIndex);

            return null;
        }

        /// <summary>
        /// Like TryResolveTypeDefinition, but a TypeRef is followed to its definition and a generic
        /// instantiation resolves its template type. Other kinds yield null, and an instantiation
        /// whose template is neither TypeDef nor TypeRef throws.
        /// </summary>
        public CilTypeDefinition? TryResolveClosestTypeDefinition()
        {
            var type = SignatureType;
	        if (type == ElementType.GenericInst)
	        {
				var index = GetGenericTemplateType();
				if(index.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
					return Module.TypeRefTable.GetRowByIndex(index.TableIndex).ResolveDefinition();
				if(index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
					return Module.TypeDefTable.GetRowByIndex(index.TableIndex);

				throw new NotImplementedException("Unknown type index scope type");
	        }

            // Past this point only plain class and value-type references remain; other kinds have
            // no single type to resolve.
            if (type != ElementType.Class && type != ElementType.ValueType)
                return null;

            var actualIndex = new CilTypeDefOrRefIndex((Address + 1).ReadCompressedUInt32());
	        // TypeRef rows are resolved through ResolveDefinition; TypeDef rows are read straight
	        // from this module, and any other scope yields null.
	        if (actualIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
		        return Module.TypeRefTable.GetRowByIndex(actualIndex.TableIndex).ResolveDefinition();
	        if (actualIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
				return Module.TypeDefTable.GetRowByIndex(actualIndex.TableIndex);

	        return null;
        }

        /// <summary>
        /// Number of bytes the whole signature occupies, including the element byte. Walks the
        /// layout of each kind: single-byte kinds, kinds followed by one compressed integer,
        /// wrappers around one nested signature, and kinds with counted lists that are measured by
        /// advancing a cursor and taking the offset difference. Every traversal in this struct
        /// depends on it to step over nested signatures.
        /// </summary>
        public uint SizeInBytes
        {
            get
            {
                var cursor = Address + 1;
                switch (SignatureType)
                {
                    case ElementType.Void:
                    case ElementType.Boolean:
                    case ElementType.Char:
                    case ElementType.I1:
                    case ElementType.U1:
                    case ElementType.I2:
                    case ElementType.U2:
                    case ElementType.I4:
                    case ElementType.U4:
                    case ElementType.I8:
                    case ElementType.U8:
                    case ElementType.R4:
                    case ElementType.R8:
                    case ElementType.String:
                    case ElementType.TypedByRef:
                    case ElementType.I:
                    case ElementType.U:
                    case ElementType.Object:
                    case ElementType.Type:
                    case ElementType.Boxed:
                        // Built-in kinds consist of the element byte alone.
                        return 1;
                    case ElementType.ValueType:
                    case ElementType.Class:
                    case ElementType.Var:
                    case ElementType.MVar:
                        // Element byte plus one compressed integer of 1, 2 or 4 bytes; for example
                        // a Class whose coded index fits in one byte occupies 2 bytes.
                        return 1 + cursor.ReadCompressedUInt32Size();
                    case ElementType.Ptr:
                    case ElementType.ByRef:
                    case ElementType.SzArray:
                    case ElementType.Sentinel:
                    case ElementType.Pinned:
                        // One element byte plus the size of the single wrapped signature, measured
                        // recursively.
                        return 1 + new CilTypeSignature(cursor, Module).SizeInBytes;
                    case ElementType.Array:
                    {
                        // Skips the element type, then the rank, leaving the cursor on the count
                        // of sizes.
                        cursor += new CilTypeSignature(cursor, Module).SizeInBytes;
                        cursor.AdvanceOverCompressedUInt32();

                        // Sizes list: a count followed by that many compressed integers; the
                        // lower-bounds list below has the same shape.
                        for (var boundsToPass = cursor.ReadCompressedUInt32AndAdvance(); boundsToPass > 0; boundsToPass--)
                            cursor.AdvanceOverCompressedUInt32();

                        for (var lowerBoundsToPass = cursor.ReadCompressedUInt32AndAdvance(); lowerBoundsToPass > 0; lowerBoundsToPass--)
                            cursor.AdvanceOverCompressedUInt32();

                        // Example: element Int32 (1), rank 2 (1), one size (count 1, value 5: 2
                        // bytes), no lower bounds (count 0: 1) gives 1 + 1 + 1 + 2 + 1 = 6.
                        return cursor.Offset - Address.Offset;
                    }
                    case ElementType.CModReqD:
                    case ElementType.CModOpt:
                    {
                        cursor.AdvanceOverCompressedUInt32();
                        // Element byte, the modifier's coded index, then the modified type; the
                        // result is the distance from Address to the end of that type.
                        return (cursor + new CilTypeSignature(cursor, Module).SizeInBytes).Offset - Address.Offset;
                    }
                    case ElementType.GenericInst:
                    {
                        // Skips the class/value-type marker and the template index to reach the
                        // argument count.
                        cursor.Advance(1);

                        cursor.AdvanceOverCompressedUInt32();

                        for (var argumentsToPass = cursor.ReadCompressedUInt32AndAdvance(); argumentsToPass > 0; argumentsToPass--)
                            cursor.Advance(new CilTypeSignature(cursor, Module).SizeInBytes);

                        // Example: an instantiation with a one-byte template index and one Int32
                        // argument spans marker, kind byte, index, count and argument, 1 + 1 + 1 +
                        // 1 + 1 = 5 bytes.
                        return cursor.Offset - Address.Offset;
                    }
                    case ElementType.FnPtr:
                    {
                        // A function pointer wraps a complete method signature, which measures
                        // itself.
                        return 1 + new CilMethodSignature(cursor, Module).SizeInBytes;
                    }
                    case ElementType.Enum:
                    {
                        // The Enum kind carries a length-prefixed type name rather than a coded
                        // index.
                        return 1 + new CilLengthPrefixedString(cursor).SizeInBytes;
                    }
                    default:
                        throw new NotSupportedException("ElementType." + SignatureType + " does not describe a valid type signature");
                }
            }
        }

        /// <summary>
        /// For both array kinds the element type starts at the byte after the element byte.
        /// </summary>
        public CilTypeSignature ArrayElementType
        {
            get { return new CilTypeSignature(Address + 1, Module); }
        }

	    /// <summary>
	    /// The wrapped signature of a pointer, by-ref or other single-signature wrapper, found at
	    /// the byte after the element byte.
	    /// </summary>
	    public CilTypeSignature ReferencedType
	    {
		    get { return new CilTypeSignature(Address + 1,Module); }
	    }

        /// <summary>
        /// For a custom modifier, skips the modifier's own coded index to reach the type it
        /// modifies.
        /// </summary>
        public CilTypeSignature ModifiedType
        {
            get
            {
                var type = Address + 1;
                type.AdvanceOverCompressedUInt32();
                return new CilTypeSignature(type, Module);
            }
        }

	    /// <summary>
	    /// Turns a Class or ValueType reference into a metadata token of the matching table kind,
	    /// keeping the row number; any other element kind, or an unknown index scope, throws.
	    /// </summary>
	    public CilMetadataToken AsMetadataToken()
	    {
		    if (SignatureType == ElementType.ValueType || SignatureType == ElementType.Class)
		    {
			    var typeIndex = GetTypeDefOrRefIndex();

			    switch (typeIndex.ScopeType)
			    {
				    case CilTypeDefOrRefIndexType.TypeDef:
					    return new CilMetadataToken(TokenType.TypeDef, typeIndex.TableIndex);
				    case CilTypeDefOrRefIndexType.TypeRef:
					    return new CilMetadataToken(TokenType.TypeRef, typeIndex.TableIndex);
				    case CilTypeDefOrRefIndexType.TypeSpec:
					    return new CilMetadataToken(TokenType.TypeSpec, typeIndex.TableIndex);
                    default:
                        throw new NotSupportedException(typeIndex.ScopeType.ToString());
			    }
		    }

		    throw new NotSupportedException(SignatureType.ToString());
	    }

        /// <summary>
        /// Builds the bracket suffix from the rank read at cursor: rank 3 gives "[,,]", and rank 0
        /// or 1 both give "[]". Sizes and lower bounds are not shown.
        /// </summary>
        private string constructArraySuffix(CilAddress cursor)
        {
            var boundsToPass = cursor.ReadCompressedUInt32();

            var builder = new StringBuilder("[");
            for (var n = 1; n < boundsToPass; n++)
                builder.Append(",");

            return builder + "]";
        }

	    /// <summary>
	    /// Only plain Class and ValueType signatures carry a coded index at Address + 1; for other
	    /// kinds this throws.
	    /// </summary>
	    public CilTypeDefOrRefIndex GetTypeDefOrRefIndex()
	    {
			if (SignatureType != ElementType.ValueType && SignatureType != ElementType.Class)
				throw new NotSupportedException();

			return new CilTypeDefOrRefIndex((Address + 1).ReadCompressedUInt32());
	    }

        /// <summary>
        /// Produces a type name string: full names for references, "&amp;", "*" and "[]" suffixes
        /// for wrappers, modopt/modreq notation for modifiers, "!n" and "!!n" for type and method
        /// parameters, System names for built-in kinds, and an empty string for None. Other kinds,
        /// including FnPtr, throw.
        /// </summary>
        public override string ToString()
        {
            var cursor = Address + 1;
            switch (SignatureType)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    {
                        var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
                        return getTypeName(index, Module);
                    }
                    case ElementType.ByRef:
                        return new CilTypeSignature(cursor, Module).ToString() + "&";
                    case ElementType.Ptr:
                    case ElementType.Sentinel:
                    case ElementType.Pinned:
                        return new CilTypeSignature(cursor, Module).ToString() + "*";
                    case ElementType.SzArray:
                        return new CilTypeSignature(cursor, Module).ToString() + "[]";
                    case ElementType.Array:
                    {
                        var typeString = new CilTypeSignature(cursor, Module);
                        // The rank sits right after the element type, so the suffix reader starts
                        // SizeInBytes past the element type's start.
                        return typeString + constructArraySuffix(cursor + typeString.SizeInBytes);
                    }
                    case ElementType.CModOpt:
                    {
                        var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
                        // The modified type starts after the modifier's coded index, whose width
                        // comes from the compressed-integer size at the cursor.
                        var baseType = new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module);
                        return baseType + " modopt(" + getTypeName(index, Module) + ")";
                    }
                    case ElementType.CModReqD:
                    {
                        var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
                        var baseType = new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module);
                        return baseType + " modreq(" + getTypeName(index, Module) + ")";
                    }
                    case ElementType.GenericInst:
                    {
                        cursor.Advance(1);

                        // Output has the form Template[[Arg1, Assembly1],[Arg2, Assembly2]]; for
                        // example a List`1 instantiation with one Int32 argument renders as its
                        // template's full name followed by [[System.Int32, and the runtime
                        // library's name]].
                        var builder = new StringBuilder(getTypeName(new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance()), Module) + "[");
                        var argumentsToPass = cursor.ReadCompressedUInt32AndAdvance();
                        for (var n = 0; n < argumentsToPass; n++)
                        {
							if(n > 0)
								builder.Append(",");

                            var typeSignature = new CilTypeSignature(cursor, Module);
	                        // Each argument carries its declaring assembly's name so the rendered
	                        // string is assembly-qualified per argument.
	                        var assemblyName = typeSignature.GetDeclaringAssemblyName();
							builder.Append("[" + typeSignature + ", " + assemblyName + "]");
							cursor.Advance(typeSignature.SizeInBytes);
                        }
                        builder.Append("]");
                        return builder.ToString();
                    }
                    case ElementType.Var:
                    {
                        // Only the parameter position is known from the signature, so the name is
                        // the position prefixed with "!" (or "!!" for method parameters below),
                        // for example "!0".
                        var varNumber = cursor.ReadCompressedUInt32();
                        return "!" + varNumber;
                    }
                    case ElementType.MVar:
                    {
                        var varNumber = cursor.ReadCompressedUInt32();
                        return "!!" + varNumber;
                    }
                    case ElementType.FnPtr:
                        throw new NotImplementedException();
                    case ElementType.I1:
                        return "System.SByte";
                    case ElementType.U1:
                        return "System.Byte";
                    case ElementType.I2:
                        return "System.Int16";
                    case ElementType.U2:
                        return "System.UInt16";
                    case ElementType.I4:
                        return "System.Int32";
                    case ElementType.U4:
                        return "System.UInt32";
                    case ElementType.I8:
                        return "System.Int64";
                    case ElementType.U8:
                        return "System.UInt64";
                    case ElementType.R4:
                        return "System.Single";
                    case ElementType.R8:
                        return "System.Double";
                    case ElementType.I:
                        return "System.IntPtr";
                    case ElementType.U:
                        return "System.UIntPtr";
                    case ElementType.Void:
                        return "System.Void";
                    case ElementType.Boolean:
                        return "System.Boolean";
                    case ElementType.Char:
                        return "System.Char";
                    case ElementType.String:
                        return "System.String";
                    case ElementType.Object:
                        return "System.Object";
                    case ElementType.TypedByRef:
                        return "System.TypedReference";
					// None is treated as an empty name rather than an error.
					case ElementType.None:
						return string.Empty;
                default:
                    throw new NotSupportedException("ElementType." + SignatureType + " does not reference TypeDefOrRef");
            }
        }

        /// <summary>
        /// Shared name instances returned by Name for built-in kinds, so those lookups need no new
        /// string; _system is the namespace that Namespace returns for the same kinds.
        /// </summary>
        private static readonly CilNullTerminatedString I1 = new CilNullTerminatedString("SByte");
        private static readonly CilNullTerminatedString U1 = new CilNullTerminatedString("Byte");
        private static readonly CilNullTerminatedString I2 = new CilNullTerminatedString("Int16");
        private static readonly CilNullTerminatedString U2 = new CilNullTerminatedString("UInt16");
        private static readonly CilNullTerminatedString I4 = new CilNullTerminatedString("Int32");
        private static readonly CilNullTerminatedString U4 = new CilNullTerminatedString("UInt32");
        private static readonly CilNullTerminatedString I8 = new CilNullTerminatedString("Int64");
        private static readonly CilNullTerminatedString U8 = new CilNullTerminatedString("UInt64");
        private static readonly CilNullTerminatedString R4 = new CilNullTerminatedString("Single");
        private static readonly CilNullTerminatedString R8 = new CilNullTerminatedString("Double");
        private static readonly CilNullTerminatedString I = new CilNullTerminatedString("IntPtr");
        private static readonly CilNullTerminatedString U = new CilNullTerminatedString("UIntPtr");
        private static readonly CilNullTerminatedString Void = new CilNullTerminatedString("Void");
        private static readonly CilNullTerminatedString Boolean = new CilNullTerminatedString("Boolean");
        private static readonly CilNullTerminatedString Char = new CilNullTerminatedString("Char");
        private static readonly CilNullTerminatedString String = new CilNullTerminatedString("String");
        private static readonly CilNullTerminatedString Object = new CilNullTerminatedString("Object");
        private static readonly CilNullTerminatedString TypedByRef = new CilNullTerminatedString("TypedReference");
        private static readonly CilNullTerminatedString _system = new CilNullTerminatedString("System");

	    /// <summary>
	    /// Simple name of the type without namespace: references and instantiations resolve through
	    /// their coded index, wrappers and arrays derive from the element type, modifiers defer to
	    /// the modified type, and None, Var and MVar give an empty name.
	    /// </summary>
	    public CilNullTerminatedString Name
		{
			get
			{
				var cursor = Address + 1;

				switch (SignatureType)
				{
					case ElementType.ValueType:
					case ElementType.Class:
						{
							var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
							// The coded index resolves its own name against Module, whichever
							// table its scope selects.
							return index.ResolveName(Module);
						}
                    case ElementType.Ptr:
                    case ElementType.ByRef:
                    case ElementType.SzArray:
                    case ElementType.Sentinel:
                    case ElementType.Pinned:
						{
                            var typeString = new CilTypeSignature(cursor, Module);
	                        return new CilNullTerminatedString(typeString.Name + "[]");
						}
					case ElementType.Array:
						{
							var typeString = new CilTypeSignature(cursor, Module);
							// Array names take the element name plus the rank suffix, such as
							// "Int32[,]" for a rank-2 array of Int32.
							return new CilNullTerminatedString(typeString.Name + constructArraySuffix(cursor + typeString.SizeInBytes));
						}
					case ElementType.CModReqD:
					case ElementType.CModOpt:
						{
							// Skips the modifier's coded index so the modified type supplies the
							// name.
							return new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module).Name;
						}
					case ElementType.GenericInst:
						{
							cursor.Advance(1);

							var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance());
							// Only the template's name is returned; the type arguments after it
							// are not read.
							return index.ResolveName(Module);
						}
					case ElementType.FnPtr:
						throw new NotImplementedException();
					case ElementType.I1:
						return I1;
					case ElementType.U1:
						return U1;
					case ElementType.I2:
						return I2;
					case ElementType.U2:
						return U2;
					case ElementType.I4:
						return I4;
					case ElementType.U4:
						return U4;
					case ElementType.I8:
						return I8;
					case ElementType.U8:
						return U8;
					case ElementType.R4:
						return R4;
					case ElementType.R8:
						return R8;
					case ElementType.I:
						return I;
					case ElementType.U:
						return U;
					case ElementType.Void:
						return Void;
					case ElementType.Boolean:
						return Boolean;
					case ElementType.Char:
						return Char;
					case ElementType.String:
						return String;
					case ElementType.Object:
						return Object;
					case ElementType.TypedByRef:
						return TypedByRef;
					case ElementType.None:
					case ElementType.Var:
					case ElementType.MVar:
						return CilNullTerminatedString.Empty;
					default:
						throw new NotSupportedException("ElementType." + SignatureType + " does not reference TypeDefOrRef");
				}
			}
		}

		/// <summary>
		/// Namespace of the named type, found the same way as Name: resolved through coded indexes,
		/// taken from the element or modified type for wrappers and modifiers, "System" for
		/// built-in kinds, and empty for None, Var and MVar.
		/// </summary>
		public CilNullTerminatedString Namespace
		{
			get
			{
				var cursor = Address + 1;

				switch (SignatureType)
				{
					case ElementType.ValueType:
					case ElementType.Class:
					{
						var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
						return index.ResolveNamespace(Module);
					}
                    case ElementType.Ptr:
                    case ElementType.ByRef:
					case ElementType.Array:
                    case ElementType.SzArray:
                    case ElementType.Sentinel:
                    case ElementType.Pinned:
					{
						// Unlike Name, arrays are handled with the wrappers because the element
						// type's namespace applies unchanged.
						return new CilTypeSignature(cursor, Module).Namespace;
					}
					case ElementType.CModReqD:
					case ElementType.CModOpt:
					{
						return new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module).Namespace;
					}
					case ElementType.GenericInst:
					{
						cursor.Advance(1);

						var index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance());
						return index.ResolveNamespace(Module);
					}
                    case ElementType.FnPtr:
                        throw new NotImplementedException();
					case ElementType.I1:
					case ElementType.U1:
					case ElementType.I2:
					case ElementType.U2:
					case ElementType.I4:
					case ElementType.U4:
					case ElementType.I8:
					case ElementType.U8:
					case ElementType.R4:
					case ElementType.R8:
					case ElementType.I:
					case ElementType.U:
					case ElementType.Void:
					case ElementType.Boolean:
					case ElementType.Char:
					case ElementType.String:
					case ElementType.Object:
					case ElementType.TypedByRef:
						return _system;
					case ElementType.None:
					case ElementType.Var:
					case ElementType.MVar:
						return CilNullTerminatedString.Empty;
					default:
						throw new NotSupportedException("ElementType." + SignatureType + " does not reference TypeDefOrRef");
				}
			}
		}

        /// <summary>
        /// Structural 64-bit hash of the signature: the element byte, then per kind the referenced
        /// row's GetId, nested signatures' Ids, or parameter numbers. Kinds without a case, such as
        /// the built-in ones, hash only their element byte.
        /// </summary>
        public ulong GetId()
        {
            var cursor = Address + 1;
            var type = SignatureType;

            // FNV64 is started from a fixed seed so the same signature yields the same Id each
            // time.
            var hash = new FNV64(2166136261);
            hash.AddToHash((byte)type);

            switch (type)
            {
                case ElementType.ValueType:
				case ElementType.Class:
                    hashTypeId(ref hash, new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32()), Module);
                    break;
                case ElementType.Ptr:
                case ElementType.ByRef:
                case ElementType.SzArray:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    // The wrapped signature contributes its own Id as a single value, recursively.
                    hash.AddToHash(new CilTypeSignature(cursor, Module).GetId());
                    break;
                case ElementType.Array:
                {
                    var subSignature = new CilTypeSignature(cursor, Module);
                    hash.AddToHash(subSignature.GetId());

                    // Only the element type and the rank are hashed; sizes and lower bounds do not
                    // change the Id.
                    var boundsIndex = cursor + subSignature.SizeInBytes;
                    var argumentCount = boundsIndex.ReadCompressedUInt32();
                    hash.AddToHash(argumentCount);
                    break;
                }
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                    hashTypeId(ref hash, new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32()), Module);
                    // A modifier hashes both its modifier type and the modified type.
                    hash.AddToHash(new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module).GetId());
                    break;
                case ElementType.GenericInst:
                {
                    // Skips the class/value-type marker byte; the template's row Id and each
                    // argument's Id follow in order, so argument order changes the result.
                    cursor.Advance(1);

                    hashTypeId(ref hash, new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance()), Module);
                    
                    var types = cursor.ReadCompressedUInt32AndAdvance();
                    for (var n = 0; n < types; n++)
                    {
                        var typeSignature = new CilTypeSignature(cursor, Module);
                        hash.AddToHash(typeSignature.GetId());
                        cursor.Advance(typeSignature.SizeInBytes);
                    }
                    break;
                }
                case ElementType.Var:
                case ElementType.MVar:
                    // Parameters hash their position number, so !0 and !1 differ, while Var and
                    // MVar with the same number still differ through the element byte.
                    hash.AddToHash(cursor.ReadCompressedUInt32());
                    break;
                // These kinds add nothing beyond the element byte; every function pointer
                // therefore gets the same Id.
                case ElementType.TypedByRef:
                    break;
                case ElementType.FnPtr:
                    break;
                case ElementType.Object:
                    break;
            }

            return hash.Value;
        }

        /// <summary>
        /// Same walk as GetId, but the referenced types are hashed with hashTypeImpactId, so types
        /// defined in this module contribute their impact Id instead of their plain Id.
        /// </summary>
        public ulong GetImpactId()
        {
            var cursor = Address + 1;
            var type = SignatureType;

            var hash = new FNV64(2166136261);
            hash.AddToHash((byte)type);

            switch (type)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    hashTypeImpactId(ref hash, new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32()), Module);
                    break;
                case ElementType.Ptr:
                case ElementType.ByRef:
                case ElementType.SzArray:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    hash.AddToHash(new CilTypeSignature(cursor, Module).GetImpactId());
                    break;
                case ElementType.Array:
                    {
                        var subSignature = new CilTypeSignature(cursor, Module);
                        hash.AddToHash(subSignature.GetImpactId());

                        var boundsIndex = cursor + subSignature.SizeInBytes;
                        var argumentCount = boundsIndex.ReadCompressedUInt32();
                        hash.AddToHash(argumentCount);
                        break;
                    }
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                    hashTypeImpactId(ref hash, new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32()), Module);
                    hash.AddToHash(new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module).GetImpactId());
                    break;
                case ElementType.GenericInst:
                    {
                        cursor.Advance(1);

                        hashTypeImpactId(ref hash, new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32AndAdvance()), Module);

                        var types = cursor.ReadCompressedUInt32AndAdvance();
                        for (var n = 0; n < types; n++)
                        {
                            var typeSignature = new CilTypeSignature(cursor, Module);
                            hash.AddToHash(typeSignature.GetImpactId());
                            cursor.Advance(typeSignature.SizeInBytes);
                        }
                        break;
                    }
                case ElementType.Var:
                case ElementType.MVar:
                    hash.AddToHash(cursor.ReadCompressedUInt32());
                    break;
                case ElementType.TypedByRef:
                    break;
                case ElementType.FnPtr:
                    break;
                case ElementType.Object:
                    break;
            }

            return hash.Value;
        }

	    /// <summary>
	    /// Returns the coded index of the generic template; only valid on a GenericInst signature,
	    /// otherwise it throws.
	    /// </summary>
	    public CilTypeDefOrRefIndex GetGenericTemplateType()
	    {
			if (SignatureType != ElementType.GenericInst)
				throw new NotSupportedException(SignatureType.ToString());

	        // Skips the GenericInst element byte and the class/value-type marker that follows it.
	        var cursor = Address + 1 + 1;
	        return new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
	    }

        /// <summary>
        /// Returns the position number of a Var or MVar; any other kind throws.
        /// </summary>
        public uint GetGenericParameterNumber()
        {
            if (SignatureType != ElementType.Var && SignatureType != ElementType.MVar)
                throw new NotSupportedException(SignatureType.ToString());

            var cursor = Address + 1;
            return cursor.ReadCompressedUInt32();
        }

		/// <summary>
		/// Resolves the template of a generic instantiation to its definition, following TypeRefs
		/// through ResolveDefinition; TypeSpec or other scopes throw.
		/// </summary>
		public CilTypeDefinition ResolveGenericTemplateTypeAsDefinition()
		{
			var index = GetGenericTemplateType();
			if(index.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
				return Module.TypeRefTable.GetRowByIndex(index.TableIndex).ResolveDefinition();
			if (index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
				return Module.TypeDefTable.GetRowByIndex(index.TableIndex);

			throw new NotImplementedException("Unknown type index scope type");
		}

	    /// <summary>
	    /// Full name of the assembly that declares the named type. References and instantiations
	    /// use their TypeRef or TypeDef row, wrappers and modifiers recurse into the inner type,
	    /// generic parameters report this module's assembly, and built-in kinds report the runtime
	    /// system library.
	    /// </summary>
	    public string GetDeclaringAssemblyName()
	    {
            var cursor = Address + 1;

            CilTypeDefOrRefIndex index;
            switch (SignatureType)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
                    break;
                case ElementType.Ptr:
                case ElementType.ByRef:
                case ElementType.Array:
                case ElementType.SzArray:
                case ElementType.Sentinel:
                case ElementType.Pinned:
					return new CilTypeSignature(cursor, Module).GetDeclaringAssemblyName();
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                    var elementType = new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module);
                    return elementType.GetDeclaringAssemblyName();
                case ElementType.GenericInst:
                    cursor.Advance(1);

                    index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
                    break;
                case ElementType.Var:
                case ElementType.MVar:
                    // A parameter has no declaring type of its own, so the module's own assembly
                    // name is used.
                    return Module.AssemblyName.FullName;
                case ElementType.FnPtr:
                    throw new NotImplementedException();
                default:
                    // Built-in kinds belong to the runtime system library: this module's own name
                    // if it is that library, otherwise the library named in its AssemblyRef table.
                    if(Module.IsRuntimeSystemLibrary)
                        return Module.AssemblyName.FullName;
                    return Module.AssemblyRefTable.RuntimeSystemLibrary.ToString();
            }

            // Reached only by Class, ValueType and GenericInst; TypeSpec and other scopes throw.
            if (index.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
                return Module.TypeRefTable.GetRowByIndex(index.TableIndex).DeclaringAssemblyName;
            if (index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
                return Module.TypeDefTable.GetRowByIndex(index.TableIndex).DeclaringAssemblyName;

            throw new NotImplementedException();
	    }

	    /// <summary>
	    /// Same dispatch as GetDeclaringAssemblyName but returns the assembly object; TypeDef rows
	    /// map to this module's assembly.
	    /// </summary>
	    public CilAssembly GetDeclaringAssembly()
	    {
		    var cursor = Address + 1;

		    CilTypeDefOrRefIndex index;
		    switch (SignatureType)
		    {
			    case ElementType.ValueType:
			    case ElementType.Class:
				    index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
				    break;
			    case ElementType.Ptr:
			    case ElementType.ByRef:
			    case ElementType.Array:
			    case ElementType.SzArray:
			    case ElementType.Sentinel:
			    case ElementType.Pinned:
				    return new CilTypeSignature(cursor, Module).GetDeclaringAssembly();
                case ElementType.CModReqD:
                case ElementType.CModOpt:
                    var elementType = new CilTypeSignature(cursor + cursor.ReadCompressedUInt32Size(), Module);
                    return elementType.GetDeclaringAssembly();
			    case ElementType.GenericInst:
				    cursor.Advance(1);

				    index = new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
				    break;
			    case ElementType.Var:
			    case ElementType.MVar:
				    return Module.Assembly;
			    case ElementType.FnPtr:
				    throw new NotImplementedException();
                default:
                    if(Module.IsRuntimeSystemLibrary)
                        return Module.Assembly;
                    // For built-in kinds in a module that is not the runtime library, the module
                    // picks the system library that applies to it.
                    return Module.ResolveApplicableRuntimeSystemLibrary();
		    }

		    if (index.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
			    return Module.TypeRefTable.GetRowByIndex(index.TableIndex).DeclaringAssembly;
		    if (index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
			    return Module.Assembly;

		    throw new NotImplementedException();
	    }

	    /// <summary>
	    /// Adds the GetId of the referenced TypeRef or TypeDef row to the hash; any other scope
	    /// leaves the hash unchanged.
	    /// </summary>
	    private void hashTypeId(ref FNV64 hash, CilTypeDefOrRefIndex typeIndex, CilModule module)
	    {
		    if (typeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
		    {
			    hash.AddToHash(module.TypeRefTable.GetRowByIndex(typeIndex.TableIndex).GetId());
		    }
            else if (typeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
            {
                hash.AddToHash(module.TypeDefTable.GetRowByIndex(typeIndex.TableIndex).GetId());
            }
	    }

        /// <summary>
        /// Adds the impact Id of a TypeDef row defined in this module, but the plain GetId of a
        /// TypeRef row; any other scope leaves the hash unchanged.
        /// </summary>
        private void hashTypeImpactId(ref FNV64 hash, CilTypeDefOrRefIndex typeIndex, CilModule module)
        {
            if (typeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
            {
                hash.AddToHash(module.TypeRefTable.GetRowByIndex(typeIndex.TableIndex).GetId());
            }
            else if (typeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
            {
                hash.AddToHash(module.TypeDefTable.GetRowByIndex(typeIndex.TableIndex).GetImpactId());
            }
        }

	    /// <summary>
	    /// Full name of the referenced row; any scope other than TypeRef or TypeDef throws.
	    /// </summary>
	    private string getTypeName(CilTypeDefOrRefIndex typeIndex,CilModule module)
	    {
		    if (typeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
			    return module.TypeRefTable.GetRowByIndex(typeIndex.TableIndex).FullName;
		    if (typeIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
				return module.TypeDefTable.GetRowByIndex(typeIndex.TableIndex).FullName;

			throw new NotImplementedException("Unknown type index scope type");
	    }

		/// <summary>
		/// Finds the underlying integral type of an enum. A ValueType reference is resolved to its
		/// definition, following TypeRefs, and an Enum kind resolves its embedded
		/// assembly-qualified name through the module. Every other kind throws, with the
		/// signature's string form in the message.
		/// </summary>
		public CilTypeSignature GetUnderlyingTypeForEnum()
		{
			switch(SignatureType)
			{
				case ElementType.ValueType:
					{
						var index = new CilTypeDefOrRefIndex((Address + 1).ReadCompressedUInt32());

						if (index.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
							return Module.TypeRefTable.GetRowByIndex(index.TableIndex).ResolveDefinition().GetUnderlyingTypeForEnum();

						if (index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
							return Module.TypeDefTable.GetRowByIndex(index.TableIndex).GetUnderlyingTypeForEnum();

						throw new NotSupportedException(index.ScopeType + " cannot be resolved to an enum");
					}
				case ElementType.Enum:
					{
						// The Enum kind stores the type name as a length-prefixed string right
						// after the element byte.
						var typeName = new CilQualifiedTypeName(new CilString(new CilLengthPrefixedString(Address + 1)));
						return Module.ResolveTypeByAssemblyQualifiedName(typeName).GetUnderlyingTypeForEnum();
					}
				default:
					throw new NotSupportedException("Not an enum: " + ToString());
			}
		}

	    /// <summary>
	    /// Returns the coded index of a custom modifier's modifier type; non-modifier kinds throw.
	    /// </summary>
	    public CilTypeDefOrRefIndex GetModifierTableIndex()
	    {
			var cursor = Address + 1;

			var type = SignatureType;
			if(type != ElementType.CModOpt && type != ElementType.CModReqD)
				throw new NotSupportedException("Modifier table index can only be applied to modifier type signatures");

			return new CilTypeDefOrRefIndex(cursor.ReadCompressedUInt32());
	    }

		/// <summary>
		/// Compares coded indexes exactly as encoded, so the same type reached once through a
		/// TypeDef and once through a TypeRef does not match. For an instantiation the template
		/// index is compared, and every other kind returns false.
		/// </summary>
		public bool IsOfType(CilTypeDefOrRefIndex refIndex)
		{
			switch (SignatureType)
			{
				case ElementType.ValueType:
				case ElementType.Class:
					{

						var index = new CilTypeDefOrRefIndex((Address + 1).ReadCompressedUInt32());
						return index == refIndex;
					}
				case ElementType.GenericInst:
					return GetGenericTemplateType() == refIndex;
				default:
					return false;
			}
		}

        /// <summary>
        /// The argument list of a generic instantiation, positioned at the first argument with its
        /// count; ResolveGenericArgumentsIntoNewSignature scans it to replace Var parameters.
        /// </summary>
        public CilSignatureTypes GenericSignatureTypes
        {
            get
            {
                if (SignatureType != ElementType.GenericInst)
                    return new CilSignatureTypes(default(CilAddress), 0,Module);

                var cursor = Address + 1;
                // Skips the class/value-type marker and then the template index to reach the
                // argument count.
                cursor.Advance(1);
            
                cursor.AdvanceOverCompressedUInt32();

                var types = cursor.ReadCompressedUInt32AndAdvance();

                return new CilSignatureTypes(cursor, types, Module);
            }
        }

        /// <summary>
        /// XOR of each byte's hash over the signature's SizeInBytes bytes. Equal byte runs always
        /// hash alike, which matches Equals, but the result ignores byte order and Module.
        /// </summary>
        public override int GetHashCode()
        {
            var cursor = Address;
            var end = cursor.Offset + SizeInBytes;

            var hash = 0;
            while (cursor.Offset < end)
            {
                hash ^= cursor.ReadByteAndAdvance().GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// The object overload always throws; comparisons must go through the typed Equals overload
        /// below.
        /// </summary>
        public override bool Equals(object obj)
        {
            throw new Exception("Boxing of TypeSignature is not permitted for performance reasons");
        }

        /// <summary>
        /// Two signatures are equal when they have the same size and identical bytes; Module is not
        /// compared, so equal bytes from different modules count as equal.
        /// </summary>
        public bool Equals(CilTypeSignature other)
        {
            var left = Address;
            var leftSize = SizeInBytes;

            var right = other.Address;
            var rightSize = other.SizeInBytes;

            // Size is checked first so the byte loop never reads past the shorter signature.
            if (leftSize != rightSize)
                return false;

            var end = left.Offset + leftSize;
            while (left.Offset < end)
            {
                if (left.ReadByteAndAdvance() != right.ReadByteAndAdvance())
                {
                    return false;
                }
            }
            return true;
        }
	}
}
