/*
 * Reads one encoded type signature from a metadata blob, where a leading element-type byte is
 * followed by compressed integers, tokens or nested signatures depending on that byte. SizeInBytes
 * walks the encoding to find where the signature ends, and the other members reuse it to step over
 * nested element types and generic arguments. ToString and GetDeclaringAssemblyName resolve
 * TypeDefOrRef tokens through the metadata stream's TypeRef and TypeDef tables to produce type
 * names and owning assembly names. GetUnderlyingTypeForEnum follows a value type or named enum to
 * its definition to learn its storage type. Nothing is cached: every member re-reads the bytes at
 * Address.
 */
using System;
using System.Text;
using nCrunch.Compiler.Cil.CecilCode;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// A small value-type view over signature bytes, so each nested signature is just a new address
    /// paired with the same metadata stream.
    /// </summary>
    public struct CilTypeSignature
    {
        /// <summary>
        /// Position of the leading element-type byte; every member reads relative to it, so moving
        /// it re-targets the whole signature.
        /// </summary>
        public CilAddress Address;
        /// <summary>
        /// Supplies the TypeRef, TypeDef and AssemblyRef tables and the assembly identity needed to
        /// turn tokens in the signature into names.
        /// </summary>
        private readonly CilMetadataStream metadataStream;

        public CilTypeSignature(CilAddress address, CilMetadataStream metadataStream)
        {
            Address = address;
            this.metadataStream = metadataStream;
        }

        /// <summary>
        /// Decoded from the first byte only; nothing after it is read or validated here.
        /// </summary>
        public ElementType SignatureType
        {
            get { return (ElementType) Address.ReadByte(); }
        }

        public bool IsArray
        {
            get
            {
                // Covers both the single-dimension zero-based form and the general
                // multi-dimensional form.
                var signatureTypeAsElementType = (ElementType) Address.ReadByte();
                return signatureTypeAsElementType == ElementType.Array || signatureTypeAsElementType == ElementType.SzArray;
            }
        }

		public bool IsPrimitive
		{
			get
			{
                var signatureTypeAsElementType = SignatureType;
                // Primitive here means a tag from a fixed set whose type needs no token or nested
                // signature to identify it; Boxed is counted in that set.
                switch (signatureTypeAsElementType)
				{
		            case ElementType.Void:case ElementType.Boolean:case ElementType.Char:case ElementType.I1:case ElementType.U1:case ElementType.I2:case ElementType.U2:case ElementType.I4:case ElementType.U4:case ElementType.I8:case ElementType.U8:case ElementType.R4:case ElementType.R8:case ElementType.String:case ElementType.I:case ElementType.U:case ElementType.Object:case ElementType.Boxed:
				        return true;
		        }

		        return false;
			}
		}

        /// <summary>
        /// Length of the encoded signature including its tag byte, so callers can step past it to
        /// whatever follows in the blob.
        /// </summary>
        public uint SizeInBytes
        {
            get
            {
                // Starts just after the tag byte; branches that return an offset difference
                // subtract Address, which brings the tag byte back into the count.
                var signatureBase = Address + 1;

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
                    case ElementType.I:
                    case ElementType.U:
                    case ElementType.Object:
                    case ElementType.TypedByRef:
                        // Tag-only types occupy exactly the one byte.
                        return 1;

                    case ElementType.ValueType:
                    case ElementType.Class:
                    case ElementType.MVar:
                    case ElementType.Var:
                        // The tag is followed by one compressed integer, a TypeDefOrRef token or a
                        // generic parameter number, whose encoded length is 1, 2 or 4 bytes.
                        return 1 + signatureBase.ReadCompressedUInt32Size();
                    case ElementType.GenericInst:
                        // Skips the CLASS or VALUETYPE byte that sits between the GenericInst tag
                        // and the generic type's token.
                        signatureBase.Advance(1);
                        signatureBase.AdvanceOverCompressedUInt32();
                        var count = signatureBase.ReadCompressedUInt32AndAdvance();
                        // Each generic argument is a complete signature whose length comes from a
                        // recursive SizeInBytes call.
                        while (count > 0)
                        {
                            CilTypeSignature signature = new CilTypeSignature(signatureBase, metadataStream);
                            signatureBase.Advance(signature.SizeInBytes);
                            count--;
                        }
                        // Example: GenericInst tag, class byte, one-byte token, count 1 and an I4
                        // argument leave signatureBase at Address+5, so the result is 5.
                        return signatureBase.Offset - Address.Offset;
                    // Wrappers whose payload is a single nested type add their one tag byte to
                    // that type's size.
                    case ElementType.ByRef:
                    case ElementType.Ptr:
                        return 1 + new CilTypeSignature(signatureBase, metadataStream).SizeInBytes;
                    case ElementType.Pinned:
                    case ElementType.SzArray:
                    case ElementType.Sentinel:
                        return 1 + new CilTypeSignature(signatureBase, metadataStream).SizeInBytes;
                    // The general array layout is element type, rank, a count of sizes and the
                    // sizes, then a count of lower bounds and the bounds.
                    case ElementType.Array:
                        var signature2 = new CilTypeSignature(signatureBase, metadataStream);
                        signatureBase = signatureBase + signature2.SizeInBytes;
                        signatureBase.AdvanceOverCompressedUInt32(); // rank
                        uint numSizes = signatureBase.ReadCompressedUInt32AndAdvance();
                        while (numSizes > 0)
                        {
                            signatureBase.AdvanceOverCompressedUInt32();
                            numSizes--;
                        }
                        // Lower bounds use the same length-prefix bits as unsigned compressed
                        // values, so skipping them this way lands on the same byte.
                        uint numLoBounds = signatureBase.ReadCompressedUInt32AndAdvance();
                        while (numLoBounds > 0)
                        {
                            signatureBase.AdvanceOverCompressedUInt32();
                            numLoBounds--;
                        }
                        return signatureBase.Offset - Address.Offset;
                    // A custom modifier is the tag, the modifier's type token, then the type it
                    // modifies; all three are counted in the result.
                    case ElementType.CModReqD:
                    case ElementType.CModOpt:
                        signatureBase.AdvanceOverCompressedUInt32();
                        var signature3 = new CilTypeSignature(signatureBase, metadataStream);
                        return (signatureBase + signature3.SizeInBytes).Offset - Address.Offset;
                    // The tag is followed by a whole method signature, whose size is delegated to
                    // CilMethodSignature.
                    case ElementType.FnPtr:
                        return 1 + new CilMethodSignature(signatureBase, metadataStream).SizeInBytes;
                    // Here the tag is followed by a length-prefixed type name string rather than a
                    // token.
                    case ElementType.Enum:
                        return 1 + new CilLengthPrefixedString(signatureBase).SizeInBytes;
                    case ElementType.Boxed:
                        return 1;
                    // Any other tag stops the walk, since the remaining length cannot be known.
                    default:
                        throw new NotSupportedException("Unknown type of signature: " + SignatureType);
                }
            }
        }

	    /// <summary>
	    /// Returns the signature right after the tag byte, which is the element type for both
	    /// SzArray and Array because each encodes it first.
	    /// </summary>
	    public CilTypeSignature ArrayElementType
	    {
		    get
		    {
			    CilAddress address = Address + 1;
			    return new CilTypeSignature(address, metadataStream);
		    }
	    }

	    /// <summary>
	    /// Builds a readable type name by recursing over nested signatures and resolving class and
	    /// value-type tokens to their full names.
	    /// </summary>
	    public override string ToString()
        {
            CilAddress signatureBase = Address + 1;

            switch (SignatureType)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    return readType(new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32()), metadataStream);
                case ElementType.ByRef:
                    return new CilTypeSignature(signatureBase, metadataStream) + "&";
                case ElementType.Ptr:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    return new CilTypeSignature(signatureBase, metadataStream) + "*";
                case ElementType.SzArray:
                    return new CilTypeSignature(signatureBase, metadataStream) + "[]";
                // Only the rank is used for display; sizes and bounds are not shown. Example: an
                // I4 array of rank 2 gives System.Int32[,], rank 1 gives System.Int32[].
                case ElementType.Array:
                    CilTypeSignature elementType = new CilTypeSignature(signatureBase, metadataStream);
                    CilAddress next = signatureBase + elementType.SizeInBytes;
                    uint rank = next.ReadCompressedUInt32();
                    StringBuilder sb = new StringBuilder(elementType + "[");
                    for (int i = 1; i < rank; i++)
                        sb.Append(',');
                    return sb + "]";
                // The modifier token comes first, so the modified type starts after its compressed
                // length; that type is printed first, followed by the modifier in brackets.
                case ElementType.CModOpt:
                    {
                        CilTypeDefOrRefIndex modifier = new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32());
                        var modSignature = new CilTypeSignature(signatureBase + signatureBase.ReadCompressedUInt32Size(), metadataStream);
                        return modSignature + "[opt " + readType(modifier, metadataStream) + "]";
                    }
                case ElementType.CModReqD:
                    {
                        CilTypeDefOrRefIndex modifier = new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32());
                        var modSignature = new CilTypeSignature(signatureBase + signatureBase.ReadCompressedUInt32Size(), metadataStream);
                        return modSignature + "[required " + readType(modifier, metadataStream) + "]";
                    }
                case ElementType.GenericInst:
                    signatureBase.Advance(1);
                    // The GenericInst tag is already behind signatureBase, so advancing one more
                    // byte skips the CLASS or VALUETYPE marker before the template token.
                    var typeBuilder = new StringBuilder(readType(new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32AndAdvance()), metadataStream) + "[");

                    var count = signatureBase.ReadCompressedUInt32AndAdvance();
                    for (int i = 0; i < count; i++)
                    {
                        if (i > 0)
                            typeBuilder.Append(',');

                        CilTypeSignature argument = new CilTypeSignature(signatureBase, metadataStream);
                        string assemblyName = argument.GetDeclaringAssemblyName();
                        
                        // Each argument is written with its declaring assembly, giving names like
                        // Template[[System.Int32,A],[System.String,A]] where A is each argument's
                        // assembly name.
                        typeBuilder.Append("[" + argument + "," + assemblyName + "]");
                        // Advancing by the argument's full size keeps nested generic arguments
                        // from misaligning the next one.
                        signatureBase.Advance(argument.SizeInBytes);
                    }
                    typeBuilder.Append(']');
                    return typeBuilder.ToString();
                // Generic parameters print by position: !0 for the first type parameter, !!0 for
                // the first method parameter.
                case ElementType.Var:
                    return "!" + signatureBase.ReadCompressedUInt32();
                case ElementType.MVar:
                    return "!!" + signatureBase.ReadCompressedUInt32();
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
                // None yields an empty name rather than an exception.
                case ElementType.None:
                    return string.Empty;
                
                default:
                    throw new NotSupportedException("Unknown type of signature: " + SignatureType);
            }
        }

	    /// <summary>
	    /// The open generic type's token sits two bytes in, after the GenericInst tag and the CLASS
	    /// or VALUETYPE byte; any other tag throws.
	    /// </summary>
	    public CilTypeDefOrRefIndex GetGenericTemplateType()
	    {
		    if (SignatureType != ElementType.GenericInst)
			    throw new NotSupportedException(SignatureType.ToString());

            return new CilTypeDefOrRefIndex((Address + 1 + 1).ReadCompressedUInt32());
	    }

        /// <summary>
        /// Finds the assembly that owns the outermost named type, walking through wrappers and
        /// modifiers to the type they apply to.
        /// </summary>
        public string GetDeclaringAssemblyName()
        {
            ElementType signatureType = SignatureType;
            var signatureBase = Address + 1;

            CilTypeDefOrRefIndex typeReferenceIndex;

            switch (signatureType)
            {
                case ElementType.ValueType:
                case ElementType.Class:
                    typeReferenceIndex = new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32());
                    break;

                // Pointer, by-ref, array and similar wrappers take the assembly of the type they
                // wrap.
                case ElementType.ByRef:
                case ElementType.Ptr:
                case ElementType.SzArray:
                case ElementType.Array:
                case ElementType.Sentinel:
                case ElementType.Pinned:
                    var elementTypeSignature = new CilTypeSignature(signatureBase, metadataStream);
                    return elementTypeSignature.GetDeclaringAssemblyName();

                // The modifier's own token is skipped; the answer comes from the modified type,
                // not from the modifier.
                case ElementType.CModOpt:
                case ElementType.CModReqD:
                    var typeModifierSignature = new CilTypeSignature(signatureBase + signatureBase.ReadCompressedUInt32Size(), metadataStream);
                    return typeModifierSignature.GetDeclaringAssemblyName();

                // A generic instance reports the template type's assembly; its arguments are not
                // consulted.
                case ElementType.GenericInst:
                    signatureBase.Advance(1);
                    typeReferenceIndex = new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32());
                    break;

                // Generic parameters are attributed to the assembly whose metadata holds this
                // signature.
                case ElementType.Var:
                case ElementType.MVar:
                    return metadataStream.AssemblyName.ToString();

                case ElementType.FnPtr:
                    throw new NotImplementedException();

                case ElementType.TypedByRef:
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
                case ElementType.Object:
                default:

                    // Built-in types, and any tag not listed above, use the core library: this
                    // assembly's own name when it is that library, otherwise its reference to it.
                    if (metadataStream.IsMscorlib)
                        return metadataStream.AssemblyName.ToString();

                    return metadataStream.AssemblyRefTable.Mscorlib.ToString();
            }

            // Both table kinds expose the declaring assembly name on their rows; any other token
            // kind falls through to the throw.
            if (typeReferenceIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
            {
                var refTableRow = metadataStream.TypeRefTable.GetRowByIndex(typeReferenceIndex.TableIndex);
                return refTableRow.DeclaringAssemblyName;
            }

            if (typeReferenceIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
            {
                var refTableRow = metadataStream.TypeDefTable.GetRowByIndex(typeReferenceIndex.TableIndex);
                return refTableRow.DeclaringAssemblyName;
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Maps a TypeDefOrRef token to a full type name using the matching table; tokens of any
        /// other kind throw.
        /// </summary>
        private string readType(CilTypeDefOrRefIndex index, CilMetadataStream metadataStream)
        {
            if (index.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
                return metadataStream.TypeRefTable.GetRowByIndex(index.TableIndex).FullName;

            if (index.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
                return metadataStream.TypeDefTable.GetRowByIndex(index.TableIndex).FullName;

            throw new NotImplementedException("Type not implemented: ");
        }

        /// <exception cref="NotSupportedException">Signature type is not a value type.</exception>
        public CilTypeSignature GetUnderlyingTypeForEnum()
        {
            CilAddress signatureBase;
            var signatureType = SignatureType;
            switch (signatureType)
            {
                // The value-type token is turned into a CilTypeDefinition, through
                // ResolveDefinition for TypeRef tokens, and that definition reports the enum's
                // storage type.
                case ElementType.ValueType:
                    signatureBase = Address + 1;
                    CilTypeDefOrRefIndex typeReferenceIndex = new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32());

                    if (typeReferenceIndex.ScopeType == CilTypeDefOrRefIndexType.TypeRef)
                    {
                        CilTypeReference typeReferenceRow = metadataStream.TypeRefTable.GetRowByIndex(typeReferenceIndex.TableIndex);
                        CilTypeDefinition typeDefinitionRow = typeReferenceRow.ResolveDefinition();
                        return typeDefinitionRow.GetUnderlyingTypeForEnum();
                    }

                    if (typeReferenceIndex.ScopeType == CilTypeDefOrRefIndexType.TypeDef)
                    {
                        var typeDefinitionRow2 = metadataStream.TypeDefTable.GetRowByIndex(typeReferenceIndex.TableIndex);
                        return typeDefinitionRow2.GetUnderlyingTypeForEnum();
                    }

                    CilTypeDefOrRefIndexType indexType = typeReferenceIndex.ScopeType;
                    throw new NotSupportedException(indexType.ToString() + " not supported");

                // The enum form carries the type's assembly-qualified name as a length-prefixed
                // string after the tag, which is parsed and looked up by name.
                case ElementType.Enum:
                    CilTypeDefinition typeDefinitionRowByName = metadataStream.ResolveTypeByAssemblyQualifiedName(new CilQualifiedTypeName(new CilString(new CilLengthPrefixedString(this.Address + 1))));
                    return typeDefinitionRowByName.GetUnderlyingTypeForEnum();
            }

            // Any other tag, such as a primitive, has no type definition to consult.
            throw new NotSupportedException("Could not get underlying type from signature type " + ToString());
        }

        /// <summary>
        /// Returns the modifier's type token that follows a CModOpt or CModReqD tag; the modified
        /// type after it is not read.
        /// </summary>
        public CilTypeDefOrRefIndex GetModifierTableIndex()
        {
            CilAddress signatureBase = Address + 1;
            ElementType signatureType = this.SignatureType;

            switch (signatureType)
            {
                case ElementType.CModOpt:
                case ElementType.CModReqD:
                    return new CilTypeDefOrRefIndex(signatureBase.ReadCompressedUInt32());

                default:
                    throw new NotSupportedException("Type signature is not a modifier");
            }
        }
    }
}
