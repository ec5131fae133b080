/*
 * Works out, for a value that is about to be logged, whether it can be logged at all, whether it
 * must be boxed or cast and to which metadata token, and which registered data type handler
 * applies. One constructor starts from a TypeRef, TypeDef or TypeSpec token. The other starts from
 * a type signature: it unwraps one ByRef level and then branches on the element type, rebuilding
 * generic and array shapes into a TypeSpec that is added to the replacement operation. The handler
 * lookup resolves the type definition and takes the first handler in context.DataTypeHandlers that
 * the type descends from.
 */
using System;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.TestExecution;

namespace nCrunch.Compiler.StaticManipulation.InstrumentationConcerns
{
    public struct LoggedDataValueResolvedSignature
    {
        public bool CastRequired;
        public CilMetadataToken CastToMetadataToken;
        public CilTypeSignature? TypeSignature;
        public bool BoxingRequired;
        /// <summary>
        /// False for by-ref-like types, which cannot be boxed or converted to object. When it is
        /// false, the constructors return early and the other fields keep the values set at the top
        /// of the constructor.
        /// </summary>
        public bool CanLog;
        public bool IsByRef;
        public RegisteredRdiDataTypeHandler ApplicableDataTypeHandler;

        /// <summary>
        /// On this path CastRequired is always true and BoxingRequired is taken unchanged from the
        /// caller; only the by-ref-like check and the handler lookup depend on the token.
        /// </summary>
        public LoggedDataValueResolvedSignature(MethodInstrumentationContext context, CilModule module, CilMetadataToken metadataToken, bool boxingRequired)
        {
            CastToMetadataToken = metadataToken;
            BoxingRequired = boxingRequired;
            CastRequired = true;
            TypeSignature = null;
            CanLog = true;
            IsByRef = false;
            ApplicableDataTypeHandler = null;

            switch (metadataToken.TokenType)
            {
                case CecilCode.TokenType.TypeRef:
                    var typeRef = module.TypeRefTable.GetRowByIndex(metadataToken.TableIndex);
                    if (typeRef.IsByRefLike)
                    {
                        CanLog = false;
                        return;
                    }

                    break;

                case CecilCode.TokenType.TypeDef:
                    var typeDef = module.TypeDefTable.GetRowByIndex(metadataToken.TableIndex);
                    if (typeDef.IsByRefLike)
                    {
                        CanLog = false;
                        return;
                    }

                    break;

                case CecilCode.TokenType.TypeSpec:
                    var typeSpec = module.TypeSpecTable.GetRowByIndex(metadataToken.TableIndex);
                    if (typeSpec.IsByRefLike)
                    {
                        CanLog = false;
                        return;
                    }

                    break;
            }

            // TypeSpec tokens and any other token kinds skip the handler lookup, so
            // ApplicableDataTypeHandler stays null for them.
            if (metadataToken.TokenType == CecilCode.TokenType.TypeRef || metadataToken.TokenType == CecilCode.TokenType.TypeDef)
                resolveApplicableDataTypeHandler(metadataToken, context, module);
        }

        public LoggedDataValueResolvedSignature(MethodInstrumentationContext context, CilModule module, CilTypeSignature typeSignature, CilTypeSignature? contextualType = null, CilMethodSpecSignature? contextualMethod = null)
        {
            BoxingRequired = false;
            IsByRef = false;
            CastRequired = true;
            CanLog = true;
            CastToMetadataToken = new CilMetadataToken();
            // Assigned before any ByRef unwrapping, so for a ByRef signature TypeSignature still
            // holds the ByRef form unless rebuildGenericSignature replaces it.
            TypeSignature = typeSignature;
            ApplicableDataTypeHandler = null;

            var elementType = typeSignature.SignatureType;

            // Only one ByRef level is unwrapped; the rest of the constructor works on the
            // referenced type, and IsByRef records that the unwrapping happened.
            if (elementType == CecilCode.ElementType.ByRef)
            {
                typeSignature = typeSignature.ReferencedType;
                elementType = typeSignature.SignatureType;
                IsByRef = true;
            }

            if (typeSignature.IsByRefLike)
            {
                CanLog = false;
                return;
            }

            switch (elementType)
            {
                case CecilCode.ElementType.Class:
                    CastToMetadataToken = typeSignature.AsMetadataToken();
                    resolveApplicableDataTypeHandler(CastToMetadataToken, context, module);
                    return;

                case CecilCode.ElementType.ValueType:
                    BoxingRequired = true;
                    CastToMetadataToken = typeSignature.AsMetadataToken();
                    resolveApplicableDataTypeHandler(CastToMetadataToken, context, module);
                    return;

                case CecilCode.ElementType.Var:
                case CecilCode.ElementType.Array:
                case CecilCode.ElementType.GenericInst:
                case CecilCode.ElementType.SzArray:
                case CecilCode.ElementType.MVar:
                    CastToMetadataToken = rebuildGenericSignature(context, typeSignature, contextualType, contextualMethod);
                    return;
            }

            // Any other element type, such as String, Object or a primitive like I4, needs no
            // cast: CastRequired becomes false and CastToMetadataToken keeps its empty default.
            CastRequired = false;
        }

        private void resolveApplicableDataTypeHandler(CilMetadataToken dataType, MethodInstrumentationContext context, CilModule module)
        {
            var typeDefinition = dataType.TryResolveTypeDefinition(module);
            // When the token cannot be resolved to a type definition, ApplicableDataTypeHandler
            // stays null.
            if (typeDefinition == null)
                return;

            // The first matching handler wins, so array order matters. For example, with a
            // base-class handler at index 0 and a derived-class handler at index 1, a derived type
            // gets the base-class handler.
            for (uint dataTypeHandlerIndex = 0; dataTypeHandlerIndex < context.DataTypeHandlers.Length; dataTypeHandlerIndex++)
            {
                var dataTypeHandler = context.DataTypeHandlers[dataTypeHandlerIndex];

                var typeHandlerType = dataTypeHandler.CilTypeId;

                if (typeDefinition.Value.DescendsFromTypeWithId(typeHandlerType))
                {
                    ApplicableDataTypeHandler = dataTypeHandler;
                    return;
                }
            }
        }

        private CilMetadataToken rebuildGenericSignature(
            MethodInstrumentationContext context,
            CilTypeSignature typeSignature,
            CilTypeSignature? templateType,
            CilMethodSpecSignature? methodInstantiation)
        {
            // Without a contextual type or method, or when the signature has no generic arguments,
            // the signature is added as it stands; CastRequired stays true and only BoxingRequired
            // is copied from the signature.
            if ((templateType == null && methodInstantiation == null) || !typeSignature.ContainsGenericArguments)
            {
                BoxingRequired = typeSignature.BoxingRequired;
                return new CilMetadataToken(CecilCode.TokenType.TypeSpec, context.ReplacementOperation.AddTypeSignature(typeSignature));
            }

            // A shared buffer from the operation's buffer set, reset first so that nothing from an
            // earlier rebuild remains; the new TypeSignature below refers to this buffer's
            // address.
            var resolvedSignature = context.ReplacementOperation.BufferSet.LocalTypeSignatureBuffer;
            resolvedSignature.Reset();

            typeSignature.ResolveGenericArgumentsIntoNewSignature(resolvedSignature, templateType, methodInstantiation);
            TypeSignature = new CilTypeSignature(resolvedSignature.AsCilAddress(), typeSignature.Module);
            // Here both flags come from the resolved signature, so unlike the other paths
            // CastRequired can end up false.
            BoxingRequired = TypeSignature.Value.BoxingRequired;
            CastRequired = TypeSignature.Value.CastRequired;

            return new CilMetadataToken(CecilCode.TokenType.TypeSpec, context.ReplacementOperation.AddTypeSignature(TypeSignature.Value));
        }
    }
}
