/*
 * Resolves TypeDef rows and answers two lookups, each built on first use and kept: type by id, and
 * the type owning a MethodDef row. The owner map works because each TypeDef row stores the index
 * of its first method, and a type's methods run up to the next type's first method.
 * CilTypeInheritanceEnumerable walks a type and its base types.
 */
namespace nCrunch.Compiler.Cil.Tables
{
    using System;
    using System.Collections.Generic;

    using nCrunch.Compiler.Cil.Utility;

    public class CilTypeDefTable : CilTable<CilTypeDefinition>
    {
        protected override CilTypeDefinition ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilTypeDefinition(MetadataStream, rowAddress, tableRowIndex);
        }

        /// <summary>
        /// Filled on the first GetTypeById call from every row; a later row with the same id
        /// replaces an earlier one.
        /// </summary>
        private Dictionary<ulong, CilTypeDefinition> typesById;

        public CilTypeDefinition GetTypeById(ulong typeId)
        {
            if (typesById == null)
            {
                typesById = new Dictionary<ulong, CilTypeDefinition>((int)TableInfo.NumberOfRows);
                foreach (var type in this)
                {
                    typesById[type.GetId()] = type;
                }
            }

            // An id with no matching type makes the dictionary indexer throw KeyNotFoundException.
            return typesById[typeId];
        }

        /// <summary>
        /// Slot i holds the row index of the type that owns MethodDef row i.
        /// </summary>
        private uint[] methodIndexToParentTypeMapper;

        public CilTypeDefinition GetRowByMethodDefIndex(uint methodDefTableRowIndex)
        {
            if (methodIndexToParentTypeMapper == null)
                CreateMethodToTypeMapping();

            return GetRowByIndex(methodIndexToParentTypeMapper[methodDefTableRowIndex]);
        }

        private void CreateMethodToTypeMapping()
        {
            // One extra slot lets the highest MethodDef index, which equals the row count, be used
            // directly, since metadata indices start at 1.
            var totalMethods = MetadataStream.MethodDefTable.TableInfo.NumberOfRows + 1;
            methodIndexToParentTypeMapper = new uint[totalMethods];

            var firstMethod = 0u;
            var previousType = 0u;
            var nextMethod = 0u;

            // The column offset depends on this stream's index sizes, so it is computed once
            // before the loop.
            var methodIndexOffsetWithinRecord = CilTypeDefinition.GetMethodIndexOffset(MetadataStream);
            
            // Example: three types with method starts 1, 1 and 4 and five methods give slot 0 the
            // value 0, slots 1-3 the second type and slots 4-5 the third. This relies on rows
            // arriving in order with non-decreasing starts.
            foreach (var type in this)
            {
                nextMethod = MetadataStream.ReadTableIndex(type.RowAddress + methodIndexOffsetWithinRecord, CilTableId.MethodDef);
                for (; firstMethod < nextMethod; firstMethod++)
                {
                    methodIndexToParentTypeMapper[firstMethod] = previousType;
                }

                previousType = type.TableRowIndex;
            }

            // Methods from the last type's start to the end belong to the last type.
            for (; firstMethod < totalMethods; firstMethod++)
            {
                methodIndexToParentTypeMapper[firstMethod] = previousType;
            }
        }
    }

    /// <summary>
    /// GetEnumerator returns the struct by value, so foreach runs without boxing; the interface
    /// versions box it and so call EnforceBoxingRestriction first.
    /// </summary>
    public struct CilTypeInheritanceEnumerable : IEnumerable<CilTypeDefinition>
    {
        private CilTypeDefinition parentType;

        public CilTypeInheritanceEnumerable(CilTypeDefinition startingType)
        {
            parentType = startingType;
        }

        public CilTypeInheritanceEnumerator GetEnumerator()
        {
            return new CilTypeInheritanceEnumerator(parentType);
        }

        IEnumerator<CilTypeDefinition> IEnumerable<CilTypeDefinition>.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
            return GetEnumerator();
        }
    }

    public struct CilTypeInheritanceEnumerator : IEnumerator<CilTypeDefinition>
    {
        private CilTypeDefinition currentType;
        private bool firstPass;
        
        public CilTypeInheritanceEnumerator(CilTypeDefinition startingType)
        {
            currentType = startingType;
            firstPass = true;
        }

        public CilTypeDefinition Current
        {
            get { return currentType; }
        }

        object System.Collections.IEnumerator.Current
        {
            get
            {
                CilStructBoxingNotAllowedException.EnforceBoxingRestriction();
                return currentType;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The first call keeps the starting type, so the sequence includes it; each later call
        /// steps to the base type and returns false once none is resolved.
        /// </summary>
        public bool MoveNext()
        {
            if (firstPass)
            {
                firstPass = false;
            }
            else
            {
                var baseType = currentType.ResolveBaseType();
                if (!baseType.HasValue)
                    return false;

                currentType = baseType.Value;
            }

            return true;
        }

        public void Reset()
        {
            throw new NotImplementedException();
        }
    }
}
