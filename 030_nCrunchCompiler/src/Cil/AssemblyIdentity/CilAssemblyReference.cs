/*
 * Views one AssemblyRef table row in module memory and can append new AssemblyRef rows to
 * manipulation buffers. The readers compute column offsets from the row address and the module's
 * heap index sizes. The two WriteNewRow overloads copy an identity from an Assembly row or from an
 * existing reference. They write the name, culture and token into the given string and blob
 * buffers and store the returned indexes in the row. AssemblyId and GetId turn the row into a
 * CilAssemblyId hash.
 */
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public struct CilAssemblyReference
    {
        private readonly CilAddress _rowAddress;
        /// <summary>
        /// Row number within the AssemblyRef table, kept for callers; the column readers use only
        /// the row address.
        /// </summary>
        public readonly uint TableRowIndex;
        private readonly CilModule _module;




        public CilAssemblyReference(CilAddress rowAddress, uint tableRowIndex, CilModule module)
        {
            _rowAddress = rowAddress;
            TableRowIndex = tableRowIndex;
            _module = module;
        }





        /// <summary>
        /// Writes the columns in AssemblyRef order, with Flags always 0. The token, rather than a
        /// full key, goes into the blob buffer, and an empty token or culture is written as heap
        /// index 0 instead of an entry.
        /// </summary>
        public static void WriteNewRow(CilManipulationBuffer tableBuffer, CilAssemblyName assemblyName, CilManipulationBuffer blobBuffer, CilManipulationBuffer stringBuffer)
        {
            tableBuffer.WriteUInt16(assemblyName.MajorVersion);
            tableBuffer.WriteUInt16(assemblyName.MinorVersion);
            tableBuffer.WriteUInt16(assemblyName.BuildNumber);
            tableBuffer.WriteUInt16(assemblyName.RevisionNumber);
            tableBuffer.WriteUInt32(0);

            if (assemblyName.PublicKeyToken.KeyTokenSize == 0)
            {
                tableBuffer.WriteUInt32(0);
            }
            else
            {
                tableBuffer.WriteUInt32(assemblyName.PublicKeyToken.WriteToBlobHeap(blobBuffer));
            }

            tableBuffer.WriteUInt32(stringBuffer.WriteString(assemblyName.Name));

            if (assemblyName.Culture.GetLengthInBytes() == 0)
            {
                tableBuffer.WriteUInt32(0);
            }
            else
            {
                tableBuffer.WriteUInt32(stringBuffer.WriteString(assemblyName.Culture));
            }

            tableBuffer.WriteUInt32(0); //hash value
        }

        /// <summary>
        /// The source row's heap indexes belong to its own module. Its token, name and culture are
        /// therefore read out and written again into the given buffers rather than copied as
        /// numbers. Its Flags are not carried over.
        /// </summary>
        public static void WriteNewRow(CilManipulationBuffer tableBuffer, CilAssemblyReference referenceToCopy, CilManipulationBuffer blobBuffer, CilManipulationBuffer stringBuffer)
        {
            tableBuffer.WriteUInt16(referenceToCopy.MajorVersion);
            tableBuffer.WriteUInt16(referenceToCopy.MinorVersion);
            tableBuffer.WriteUInt16(referenceToCopy.BuildNumber);
            tableBuffer.WriteUInt16(referenceToCopy.RevisionNumber);
            tableBuffer.WriteUInt32(0);

            var publicKeyToken = referenceToCopy.PublicKey;
            if (publicKeyToken.IsNull)
            {
                tableBuffer.WriteUInt32(0);
            }
            else
            {
                tableBuffer.WriteUInt32(publicKeyToken.WriteToBlobHeap(blobBuffer));
            }

            tableBuffer.WriteUInt32(stringBuffer.WriteString(referenceToCopy.Name));

            if (referenceToCopy.Culture.GetLengthInBytes() == 0)
            {
                tableBuffer.WriteUInt32(0);
            }
            else
            {
                tableBuffer.WriteUInt32(stringBuffer.WriteString(referenceToCopy.Culture));
            }

            tableBuffer.WriteUInt32(0); //hash value
        }




        /// <summary>
        /// Offsets are four bytes lower than in CilAssemblyName because AssemblyRef rows have no
        /// leading HashAlgId column.
        /// </summary>
        public ushort MajorVersion => _rowAddress.ReadUInt16();

        public ushort MinorVersion => (_rowAddress + 2).ReadUInt16();

        public ushort BuildNumber => (_rowAddress + 2 + 2).ReadUInt16();

        public ushort RevisionNumber => (_rowAddress + 2 + 2 + 2).ReadUInt16();

        public CilAssemblyAttributes Flags => (CilAssemblyAttributes)(_rowAddress + 2 + 2 + 2 + 2).ReadUInt32();

        public CilPublicKeyToken PublicKey => new CilPublicKeyToken(_module.ReadBlobAsAddress(_rowAddress + 2 + 2 + 2 + 2 + 4));

        public CilNullTerminatedString Name => _module.ReadString(_rowAddress + 2 + 2 + 2 + 2 + 4 + _module.BlobHeapIndexSize);

        public CilNullTerminatedString Culture => _module.ReadString(_rowAddress + 2 + 2 + 2 + 2 + 4 + _module.BlobHeapIndexSize + _module.StringHeapIndexSize);

        /// <summary>
        /// AssemblyRef table
        /// 
        /// Column | Type
        /// ---
        /// MajorVersion | 2 Bytes
        /// MinorVersion | 2 Bytes
        /// BuildNumber | 2 Bytes
        /// RevisionNumber | 2 Bytes
        /// Flags | 4 Bytes (bit mask of type<code>AssemblyFlags</code>)
        /// PublicKeyOrToken | index into the Blob heap (2 Bytes if #Blob &lt; 64k, 4 Bytes otherwise)
        /// Name | index into the String heap (2 Bytes if #Strings &lt; 64k, 4 Bytes otherwise)
        /// Culture | index into the String heap (2 Bytes if #Strings &lt; 64k, 4 Bytes otherwise)
        /// HashValue | index into the Blob heap (2 Bytes if #Blob &lt; 64k, 4 Bytes otherwise)
        /// </summary>
        public uint HashValue
        {
            get
            {
                // Skips the public key, name and culture columns, whose widths depend on the
                // module's heap index sizes. The hash column is a blob index, so its read width
                // follows BlobHeapIndexSize.
                var hashValueAddress = _rowAddress + 2 + 2 + 2 + 2 + 4 + _module.BlobHeapIndexSize + _module.StringHeapIndexSize + _module.StringHeapIndexSize;
                if (_module.BlobHeapIndexSize == 2)
                {
                    return hashValueAddress.ReadUInt16();
                }

                return hashValueAddress.ReadUInt32();
            }
        }

        /// <summary>
        /// Passes the token's text as the key and lets the CilAssemblyId constructor turn an empty
        /// culture into 'neutral'.
        /// </summary>
        public CilAssemblyId AssemblyId => new CilAssemblyId(new CilString(Name), MajorVersion, MinorVersion, BuildNumber, RevisionNumber, new CilString(PublicKey.ToString()), new CilString(Culture));

        public ulong GetId() => AssemblyId.GetHash();

        /// <summary>
        /// Uses the same display format as CilAssemblyName.FullName, ending with the referenced
        /// token's text.
        /// </summary>
        public override string ToString() => Name + ", Version=" + MajorVersion + "." + MinorVersion + "." + BuildNumber + "." + RevisionNumber + ", Culture=" + (Culture.GetLengthInBytes() == 0 ? "neutral" : Culture.ToString()) + ", PublicKeyToken=" + PublicKey;

    }
}
