/*
 * Holds the assembly reference table and resolves each row to the metadata stream of the assembly
 * it names. That assembly is loaded through the stream's Context only the first time its row is
 * asked for. Loaded streams are cached per row, and a second, lazily built map finds a row by the
 * FNV64 id of its display name. ResetReferenceIndices clears both caches so that later calls load
 * again.
 */
using System;
using System.Collections.Generic;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilAssemblyRefTable : CilTable<CilAssemblyReference>
    {
        /// <summary>
        /// Slot i-1 holds the stream for 1-based row i; null means that row has not been loaded
        /// yet.
        /// </summary>
        private CilMetadataStream[] assemblyMetadataStreams;
        private Dictionary<ulong, CilAssemblyReference> referencesByAssemblyId;

        public CilAssemblyRefTable(CilMetadataStream metadataStream, CilTableInfo tableInfo) : base(metadataStream, tableInfo)
        {
            assemblyMetadataStreams = new CilMetadataStream[tableInfo.NumberOfRows];

            foreach (var reference in this)
            {
                // Mscorlib keeps the first matching row; with no match it stays the default struct
                // value.
                if (reference.Name == "mscorlib")
                {
                    Mscorlib = reference;
                    break;
                }
            }
        }

        public CilAssemblyReference Mscorlib { get; set; }

        protected override CilAssemblyReference ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilAssemblyReference(rowAddress, tableRowIndex, MetadataStream);
        }

        public CilMetadataStream GetAssemblyMetadataStreamByRowIndex(uint tableIndex)
        {
            // Row indexes are 1-based, so valid values run from 1 to NumberOfRows; 0 would fall
            // below the array.
            CilMetadataStream assemblyMetadataStream = this.assemblyMetadataStreams[tableIndex-1];

            if (assemblyMetadataStream != null)
                return assemblyMetadataStream;

            var referencedAssembly = GetRowByIndex(tableIndex);

            assemblyMetadataStream = MetadataStream.Context.LoadAssembly(referencedAssembly).MetadataStream;
            this.assemblyMetadataStreams[tableIndex - 1] = assemblyMetadataStream;

            return assemblyMetadataStream;
        }

        public CilMetadataStream ResolveAssemblyMetadataStreamUsingAssemblyId(UInt64 assemblyId)
        {
            if (this.referencesByAssemblyId == null)
            {
                this.referencesByAssemblyId = new Dictionary<ulong, CilAssemblyReference>((int) TableInfo.NumberOfRows);

                // Rows with equal ids overwrite each other, so the last one in table order is
                // kept.
                foreach (var reference in this)
                    this.referencesByAssemblyId[reference.GetId()] = reference;
            }

            // An id with no matching row makes the dictionary indexer throw KeyNotFoundException.
            var matchingReference = this.referencesByAssemblyId[assemblyId];

            return GetAssemblyMetadataStreamByRowIndex(matchingReference.TableRowIndex);
        }

        public void ResetReferenceIndices()
        {
            this.assemblyMetadataStreams = new CilMetadataStream[TableInfo.NumberOfRows];
            this.referencesByAssemblyId = null;
        }
    }
}
