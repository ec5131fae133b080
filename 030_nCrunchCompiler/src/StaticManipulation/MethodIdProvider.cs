/*
 * Computes 64-bit ids for methods and caches them by method table row, so each non-inherited
 * method is hashed once per provider. Compiler-generated methods get their id from the hash
 * generator; other methods combine the method's partial id with the type's id through FNV-64.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil;
using nCrunch.Compiler.Cil.Methods;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Types;

namespace nCrunch.Compiler.StaticManipulation
{
    public class MethodIdProvider
    {
        private readonly CilMethodDefTable _methodTable;
        private readonly CilMethodHashGenerator _hashGenerator;
        private ulong?[] _cache;

        public MethodIdProvider(CilAssembly assembly, CilMethodHashGenerator hashGenerator)
        {
            _methodTable = assembly.Module.MethodDefTable;
            // One slot beyond the row count lets TableRowIndex index the array directly, since
            // metadata rows count from 1.
            _cache = new ulong?[_methodTable.TableInfo.NumberOfRows + 1];
            _hashGenerator = hashGenerator;
        }

        public ulong GetMethodId(CilMethodDefinition method, CilTypeDefinition type, bool isInheritedMethod, HashGenerationContext context)
        {
            // The cache is keyed by method row alone, so ids for inherited methods, which also
            // depend on the inheriting type, are never read from or written to it.
            if (!isInheritedMethod)
            {
                var cachedIdForMethod = _cache[method.TableRowIndex];
                if (cachedIdForMethod != null)
                    return cachedIdForMethod.Value;
            }

            ulong id;
            if (method.Name.IsCompilerGenerated)
            {
                id = _hashGenerator.GetClassMethodIdForCompilerGeneratedMethod(method, type, context);
            }
            else
            {
                var fnv = new FNV64(method.GetPartialId());
                fnv.AddToHash(type.GetId());
                id = fnv.Value;
            }

            if (!isInheritedMethod)
                _cache[method.TableRowIndex] = id;
            return id;
        }
    }
}
