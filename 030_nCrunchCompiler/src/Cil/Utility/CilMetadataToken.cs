/*
 * Packs a table type in the top byte and a row index in the low 24 bits; 0x02000005 splits into
 * type bits 0x02000000 and index 5. TryResolveTypeDefinition turns a token into a type-definition
 * row of the given module by following references and generic instances.
 */
using System;
using nCrunch.Compiler.Cil.CodedIndexes;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.Cil.Utility
{
   public struct CilMetadataToken
   {
      public readonly UInt32 Token;

      #region Construction

      public CilMetadataToken(UInt32 token)
      {
         Token = token;
      }

      public CilMetadataToken(CecilCode.TokenType tokenType, uint tokenValue)
      {
         // tokenValue is ORed in unmasked, so it must fit in 24 bits or it would change the type
         // byte.
         Token = (uint)tokenType | tokenValue;
      }
      #endregion

      public CecilCode.TokenType TokenType
      {
         get
         {
            return (CecilCode.TokenType)(Token & 0xff000000);
         }
      }

      public uint TableIndex
      {
         get
         {
            return Token & 0x00ffffff;
         }
      }

      #region Overrides of ValueType

      public override string ToString()
      {
         return TokenType + ":" + TableIndex;
      }
      #endregion

      public CilTypeDefinition? TryResolveTypeDefinition(CilModule module)
      {
         switch (TokenType)
         {
            case CecilCode.TokenType.TypeRef:
            {
               var reference = module.TypeRefTable.GetRowByIndex(TableIndex);
               // A type reference is resolved through its own row.
               return reference.ResolveDefinition();
            }
            case CecilCode.TokenType.TypeDef:
            {
               return module.TypeDefTable.GetRowByIndex(TableIndex);
            }
            case CecilCode.TokenType.TypeSpec:
            {
               var typeSpec = module.TypeSpecTable.GetRowByIndex(TableIndex);
               // Of the type specifications, only generic instances resolve: the lookup recurses
               // on the generic template type, so List<int> would resolve to the List<T>
               // definition. Every other TokenType, and every non-generic spec, gives null.
               if (typeSpec.SignatureType != CecilCode.ElementType.GenericInst)
               {
                  return null;
               }

               var genericTemplateType = typeSpec.GetGenericTemplateType();
               return genericTemplateType.TryResolveTypeDefinition(module);
            }
            default:
               return null;
         }
      }
   }
}
