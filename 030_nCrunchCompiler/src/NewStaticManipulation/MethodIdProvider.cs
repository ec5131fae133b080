/*
 * Computes a 64-bit id for a method within a type and caches it per MethodDef row.
 * Compiler-generated methods are handed to the hash generator; other methods hash their partial id
 * together with the type's id using FNV64.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.NewStaticManipulation
{
    public class MethodIdProvider
    {
        private readonly CilMethodDefTable _definitionTable;
        private readonly CilMethodHashGenerator _hashGenerator;
        private ulong?[] _cachedTypeIdByRowIndex;

        public MethodIdProvider(CilAssembly assembly, CilMethodHashGenerator hashGenerator)
        {
            _definitionTable = assembly.Module.MethodDefTable;
            // Sized one above the row count because MethodDef row indices start at 1; entries stay
            // null until computed.
            _cachedTypeIdByRowIndex = new ulong?[(int)_definitionTable.TableInfo.NumberOfRows + 1];
            _hashGenerator = hashGenerator;
        }

        public ulong GetMethodId(CilMethodDefinition method, CilTypeDefinition type, bool isInheritedMethod)
        {
            ulong hash;
            // Inherited methods neither read nor fill the cache, because the hash includes the
            // type's id and the same row appears under each inheriting type.
            if (!isInheritedMethod && _cachedTypeIdByRowIndex[method.TableRowIndex].HasValue)
                return _cachedTypeIdByRowIndex[method.TableRowIndex].Value;

            if (method.Name.IsCompilerGenerated)
                hash = _hashGenerator.GetClassMethodIdForCompilerGeneratedMethod(method, type);
            else
            {
                var hasher = new FNV64(method.GetPartialId());
                hasher.AddToHash(type.GetId());
                hash = hasher.Value;
            }

            if (!isInheritedMethod)
                _cachedTypeIdByRowIndex[method.TableRowIndex] = hash;

            return hash;
        }
    }
}
