/*
 * Reads, sizes, writes and annotates the header of a CIL metadata table stream, and locates
 * tables, rows and fields inside the stream. The static Tables array gives the columns of every
 * table id. TableInfo holds the per-module row counts, row widths and start addresses.
 * ReadFromMetadataHeapHeader fills the row counts first. It then derives the heap, table and coded
 * index widths from them and finally lays out table addresses, because row width depends on those
 * index widths. WriteToMetadataHeapHeader writes the same header to a target address and moves the
 * table data start so that a later ComputeTableAddresses lays the tables out there.
 */
using System;
using System.Linq;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Tables.ColumnTypes;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Common;

namespace nCrunch.Compiler.Cil
{
    /// <summary>
    /// Holds the layout state for one module's table stream; an optional parent module widens some
    /// index sizes so that indexes stay wide enough for the parent's table sizes.
    /// </summary>
    public class CilTableStructure
    {
        /// <summary>
        /// Number of table ids covered, from 0x00 to 0x37; it sizes TableInfo and matches the
        /// length of the static Tables array.
        /// </summary>
        public const int MaxCilTables = 56;
        /// <summary>
        /// Largest possible header: the fixed 24 (0x18) bytes plus one 4-byte row count for each of
        /// the 56 tables, i.e. 248 bytes, the same formula as GetMetadataHeapHeaderSize with every
        /// table present.
        /// </summary>
        public const int MaxModuleHeaderSize = 24 + MaxCilTables*4;

        /// <summary>
        /// Indexed directly by the numeric table id, so entry i describes table (CilTableId)i
        /// whether or not that table is present.
        /// </summary>
        public CilTableInfo[] TableInfo = new CilTableInfo[MaxCilTables];
        /// <summary>
        /// Byte width (2 or 4) of each coded index kind, indexed by the CilCodedIndexType value; it
        /// stays null until CalculateCodedIndexSizes runs, so GetCodedIndexSize and any column
        /// sizing depend on that call having happened.
        /// </summary>
        public uint[] CodedIndexSizes;
        /// <summary>
        /// Each heap index width is 2 or 4 and comes from one bit of the HeapSizes byte: bit 0x01
        /// for strings, 0x02 for GUIDs and 0x04 for blobs.
        /// </summary>
        public uint StringHeapIndexSize;
        public uint GuidHeapIndexSize;
        public uint BlobHeapIndexSize;
        /// <summary>
        /// Start of the stream header; every header field below is addressed as an offset from
        /// here.
        /// </summary>
        public CilAddress MetadataHeapAddress;

        /// <summary>
        /// Address just past the last row count, where the first table's rows begin;
        /// ComputeTableAddresses starts its running address here.
        /// </summary>
        private CilAddress _tableDataStartAddress;
        /// <summary>
        /// Optional; when set, table index widths and the HasCustomDebugInformation coded index
        /// width are made at least as wide as the parent's.
        /// </summary>
        private CilModule _parentModule;

        #region Type/Table definition

        /// <summary>
        /// Column layouts indexed by table id, so Tables[(byte)id] is the layout for that id. The
        /// null entries (0x1E, 0x1F, 0x2D to 0x2F) only hold those positions so that later ids stay
        /// aligned. Column widths are not fixed here: heap, table and coded index columns ask this
        /// structure for their size at run time. Entries 0x30 to 0x37 describe the debug tables
        /// (Document, LocalScope and so on).
        /// </summary>
        public static CilTableColumnSet[] Tables = new[]
        {
            /* 0x00 Module */               new CilTableColumnSet(CilTableId.Module,
                                                new CilTableColumn[] { new CilShortColumn(),                // Generation (short, should be zero)
                                                                       new CilStringHeapIndexColumn(),      // Name index in #Strings
                                                                       new CilGuidHeapIndexColumn(),        // Mvid index in #GUID
                                                                       new CilGuidHeapIndexColumn(),        // EncId index in #GUID
                                                                       new CilGuidHeapIndexColumn() }),     // EncBaseId index in #GUID
            
            /* 0x01 TypeRef */              new CilTableColumnSet(CilTableId.TypeRef,
                                                new CilTableColumn[] { new CilCodedIndexColumn(CilCodedIndexType.ResolutionScope),
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilStringHeapIndexColumn() }),   

            /* 0x02 TypeDef */              new CilTableColumnSet(CilTableId.TypeDef, 
                                                new CilTableColumn[] { new CilIntColumn(),
                                                                       new CilStringHeapIndexColumn(),
                                                                       new CilStringHeapIndexColumn(),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.TypeDefOrRef),
                                                                       new CilTableIndexColumn(CilTableId.Field),
                                                                       new CilTableIndexColumn(CilTableId.MethodDef) }),

            /* 0x03 FieldPtr */             new CilTableColumnSet(CilTableId.FieldPtr,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.Field) }),
                                                                       
            /* 0x04 Field */                new CilTableColumnSet(CilTableId.Field,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilStringHeapIndexColumn(),
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x05 MethodPtr */            new CilTableColumnSet(CilTableId.MethodPtr,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.MethodDef) }),

            /* 0x06 MethodDef */            new CilTableColumnSet(CilTableId.MethodDef,
                                                new CilTableColumn[] { new CilIntColumn(),
                                                                       new CilShortColumn(),
                                                                       new CilShortColumn(),
                                                                       new CilStringHeapIndexColumn(),
                                                                       new CilBlobHeapIndexColumn(),
                                                                       new CilTableIndexColumn(CilTableId.Param) }),

            /* 0x07 ParamPtr */             new CilTableColumnSet(CilTableId.ParamPtr,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.Param) }),
            
            /* 0x08 Param */                new CilTableColumnSet(CilTableId.Param,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilShortColumn(),
                                                                       new CilStringHeapIndexColumn() }),

            /* 0x09 InterfaceImpl */        new CilTableColumnSet(CilTableId.InterfaceImpl,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.TypeDef),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.TypeDefOrRef) }),

            /* 0x0A MemberRef */            new CilTableColumnSet(CilTableId.MemberRef,
                                                new CilTableColumn[] { new CilCodedIndexColumn(CilCodedIndexType.MemberRefParent),
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilBlobHeapIndexColumn() }),   

            /* 0x0B Constant */             new CilTableColumnSet(CilTableId.Constant,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.HasConstant),
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x0C CustomAttribute */      new CilTableColumnSet(CilTableId.CustomAttribute,
                                                new CilTableColumn[] { new CilCodedIndexColumn(CilCodedIndexType.HasCustomAttribute),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.CustomAttributeType),
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x0D FieldMarshal */         new CilTableColumnSet(CilTableId.FieldMarshal,
                                                new CilTableColumn[] { new CilCodedIndexColumn(CilCodedIndexType.HasFieldMarshal),
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x0E DeclSecurity */         new CilTableColumnSet(CilTableId.DeclSecurity,
                                                new CilTableColumn[] { new CilShortColumn(), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.HasDeclSecurity), 
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x0F ClassLayout */          new CilTableColumnSet(CilTableId.ClassLayout,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilIntColumn(),
                                                                       new CilTableIndexColumn(CilTableId.TypeDef) }),

            /* 0x10 FieldLayout */          new CilTableColumnSet(CilTableId.FieldLayout,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilTableIndexColumn(CilTableId.Field) }),

            /* 0x11 StandAloneSig */        new CilTableColumnSet(CilTableId.StandAloneSig,
                                                new CilTableColumn[] { new CilBlobHeapIndexColumn() }),

            /* 0x12 EventMap */             new CilTableColumnSet(CilTableId.EventMap,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.TypeDef),
                                                                       new CilTableIndexColumn(CilTableId.Event) }),

            /* 0x13 EventPtr */             new CilTableColumnSet(CilTableId.EventPtr,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.Event) }),
            
            /* 0x14 Event */                new CilTableColumnSet(CilTableId.Event,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilStringHeapIndexColumn(),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.TypeDefOrRef) }),

            /* 0x15 PropertyMap */          new CilTableColumnSet(CilTableId.PropertyMap,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.TypeDef),
                                                                       new CilTableIndexColumn(CilTableId.Property)}),

            /* 0x16 PropertyPtr */          new CilTableColumnSet(CilTableId.PropertyPtr,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.Property) }),

            /* 0x17 Property */             new CilTableColumnSet(CilTableId.Property,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilStringHeapIndexColumn(),
                                                                       new CilBlobHeapIndexColumn()}),

            /* 0x18 MethodSemantics */      new CilTableColumnSet(CilTableId.MethodSemantics,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilTableIndexColumn(CilTableId.MethodDef),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.HasSemantics) }),

            /* 0x19 MethodImpl */           new CilTableColumnSet(CilTableId.MethodImpl,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.TypeDef), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.MethodDefOrRef), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.MethodDefOrRef) }),

            /* 0x1A ModuleRef */            new CilTableColumnSet(CilTableId.ModuleRef,
                                                new CilTableColumn[] { new CilStringHeapIndexColumn() }),
            
            /* 0x1B TypeSpec */             new CilTableColumnSet(CilTableId.TypeSpec,
                                                new CilTableColumn[] { new CilBlobHeapIndexColumn() }),

            /* 0x1C ImplMap */              new CilTableColumnSet(CilTableId.ImplMap,
                                                new CilTableColumn[] { new CilShortColumn(),
                                                                       new CilCodedIndexColumn(CilCodedIndexType.MemberForwarded), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilTableIndexColumn(CilTableId.ModuleRef) }),

            /* 0x1D FieldRVA */             new CilTableColumnSet(CilTableId.FieldRVA,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilTableIndexColumn(CilTableId.Field) }),

            /* 0x1E ENCLog */               null,       
            /* 0x1F ENCMap */               null,       

            /* 0x20 Assembly */             new CilTableColumnSet(CilTableId.Assembly,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilIntColumn(),
                                                                       new CilBlobHeapIndexColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilStringHeapIndexColumn() }),

            /* 0x21 AssemblyProcessor */    new CilTableColumnSet(CilTableId.AssemblyProcessor,
                                                new CilTableColumn[] { new CilIntColumn() }),

            /* 0x22 AssemblyOS */           new CilTableColumnSet(CilTableId.AssemblyOS,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilIntColumn(), 
                                                                       new CilIntColumn() }),

            /* 0x23 AssemblyRef */          new CilTableColumnSet(CilTableId.AssemblyRef,
                                                new CilTableColumn[] { new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilIntColumn(),
                                                                       new CilBlobHeapIndexColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x24 AssemblyRefProcessor */ new CilTableColumnSet(CilTableId.AssemblyRefProcessor,
                                                new CilTableColumn[] { new CilIntColumn(),
                                                                       new CilTableIndexColumn(CilTableId.AssemblyRef) }),

            /* 0x25 AssemblyRefOS */        new CilTableColumnSet(CilTableId.AssemblyRefOS,
                                                new CilTableColumn[] { new CilIntColumn(),
                                                                       new CilIntColumn(),
                                                                       new CilIntColumn(),
                                                                       new CilTableIndexColumn(CilTableId.AssemblyRef) }),        

            /* 0x26 File */                 new CilTableColumnSet(CilTableId.File,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x27 ExportedType */         new CilTableColumnSet(CilTableId.ExportedType,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilIntColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.Implementation) }),

            /* 0x28 ManifestResource */     new CilTableColumnSet(CilTableId.ManifestResource,
                                                new CilTableColumn[] { new CilIntColumn(), 
                                                                       new CilIntColumn(), 
                                                                       new CilStringHeapIndexColumn(), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.Implementation) }),

            /* 0x29 NestedClass */          new CilTableColumnSet(CilTableId.NestedClass,
                                                 new CilTableColumn[] { new CilTableIndexColumn(CilTableId.TypeDef), 
                                                                        new CilTableIndexColumn(CilTableId.TypeDef) }),
            
            /* 0x2A GenericParam */         new CilTableColumnSet(CilTableId.GenericParam,
                                                new CilTableColumn[] { new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.TypeOrMethodDef), 
                                                                       new CilStringHeapIndexColumn() }),

            /* 0x2B MethodSpec */           new CilTableColumnSet(CilTableId.MethodSpec,
                                                new CilTableColumn[] { new CilCodedIndexColumn(CilCodedIndexType.MethodDefOrRef), 
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x2C GenericParamConstraint*/new CilTableColumnSet(CilTableId.GenericParamConstraint,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.GenericParam), 
                                                                       new CilCodedIndexColumn(CilCodedIndexType.TypeDefOrRef) }),

            /* 0x2D - 0x2F reserved */            
            /* 0x2D */           null,
            /* 0x2E */           null,
            /* 0x2F */           null,

            /* 0x30 Document */             new CilTableColumnSet(CilTableId.Document,
                                                new CilTableColumn[] { new CilBlobHeapIndexColumn(),
                                                                       new CilGuidHeapIndexColumn(),  
                                                                       new CilBlobHeapIndexColumn(), 
                                                                       new CilGuidHeapIndexColumn() }),

            /* 0x31 MethodDebugInformation */new CilTableColumnSet(CilTableId.MethodDebugInformation,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.Document), 
                                                                       new CilBlobHeapIndexColumn() }),
            
            /* 0x32 LocalScope */           new CilTableColumnSet(CilTableId.LocalScope,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.MethodDef), 
                                                                       new CilTableIndexColumn(CilTableId.ImportScope), 
                                                                       new CilTableIndexColumn(CilTableId.LocalVariable), 
                                                                       new CilTableIndexColumn(CilTableId.LocalConstant), 
                                                                       new CilIntColumn(), 
                                                                       new CilIntColumn() }),

            /* 0x33 LocalVariable */        new CilTableColumnSet(CilTableId.LocalVariable,
                                                new CilTableColumn[] { new CilShortColumn(), 
                                                                       new CilShortColumn(), 
                                                                       new CilStringHeapIndexColumn() }),
            
            /* 0x34 LocalConstant */        new CilTableColumnSet(CilTableId.LocalConstant,
                                                new CilTableColumn[] { new CilStringHeapIndexColumn(),
                                                                       new CilBlobHeapIndexColumn() }),
            
            /* 0x35 ImportScope */          new CilTableColumnSet(CilTableId.ImportScope,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.ImportScope), 
                                                                       new CilBlobHeapIndexColumn() }),

            /* 0x36 StateMachineMethod */   new CilTableColumnSet(CilTableId.StateMachineMethod,
                                                new CilTableColumn[] { new CilTableIndexColumn(CilTableId.MethodDef),
                                                                       new CilTableIndexColumn(CilTableId.MethodDef)}),

            /* 0x37 CustomDebugInformation*/new CilTableColumnSet(CilTableId.CustomDebugInformation,
                                                 new CilTableColumn[] { new CilCodedIndexColumn(CilCodedIndexType.HasCustomDebugInformation), 
                                                                        new CilGuidHeapIndexColumn(), 
                                                                        new CilBlobHeapIndexColumn()}),
        };

        #endregion

        /// <summary>
        /// Width of a simple index into the given table: 2 bytes while the governing row count is
        /// below 65536, otherwise 4.
        /// </summary>
        public uint GetTableIndexSize(CilTableId tableId)
        {
            uint tableSize;
            // With a parent module, the larger of the two row counts decides the width. For
            // example, 1000 rows here and 70000 in the parent give a max of 70000, so the width is
            // 4.
            if (_parentModule != null)
            {
                tableSize = Math.Max(_parentModule.TableInfo[(byte) tableId].NumberOfRows, 
                                     TableInfo[(byte)tableId].NumberOfRows);
            }
            else
            {
                tableSize = TableInfo[(byte)tableId].NumberOfRows;
            }

            // 65535 rows still fit a 2-byte index; 65536 rows or more need 4 bytes.
            return tableSize < 65536 ? 2u : 4u;
        }


        /// <summary>
        /// Pure lookup into the widths filled by CalculateCodedIndexSizes.
        /// </summary>
        public uint GetCodedIndexSize(CilCodedIndexType codedIndexType)
        {
            return CodedIndexSizes[(int)codedIndexType];
        }


        /// <summary>
        /// Copies entry by entry at the same position, so the table ids stay aligned. Entries past
        /// tablesToCopy's length keep their current values.
        /// </summary>
        public void CopyTableInfo(CilTableInfo[] tablesToCopy)
        {
            for (int i = 0; i < tablesToCopy.Length; i++)
            {
                TableInfo[i] = tablesToCopy[i];
            }
        }


        /// <summary>
        /// Declares labelled byte ranges for the header fields, every present table, each of its
        /// rows and the row count block. It uses the row counts, row sizes and addresses already
        /// computed, so read or compute the layout before calling it.
        /// </summary>
        public void DumpToText(CilTextDumpOperation dumpOperation)
        {
            dumpOperation.DeclareDataRange(MetadataHeapAddress, 0x04, "Reserved");
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x04, 0x01, "MajorVersion");
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x05, 0x01, "MinorVersion");
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x06, 0x01, "HeapSizes");
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x07, 0x01, "Reserved");

            // Valid and Sorted are each 64-bit masks with one bit per table id.
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x08, 8, "Valid");
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x10, 8, "Sorted");

            // Counts present tables seen so far. It gives each table's row count slot, because
            // only present tables have a 4-byte count, packed in table id order.
            uint sizeOffset = 0;
            for (int i = 0; i < TableInfo.Length; i++)
            {
                CilTableInfo tableInfo = TableInfo[i];
                if (!tableInfo.TableExists)
                {
                    continue;
                }

                // For example, if only Module and TypeDef exist, Module's count is at 0x18 and
                // TypeDef's at 0x1C.
                dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x18 + sizeOffset*4, 4, "Row count for " + ((CilTableId)i) + " table (" + tableInfo.NumberOfRows + ")");
                dumpOperation.DeclareDataRange(tableInfo.TableAddress.Offset, tableInfo.NumberOfRows * tableInfo.SizePerRowInBytes, ((CilTableId)i) + " table");

                // Row labels are 1-based, matching the row numbering used by GetTableFieldAddress.
                for (long row = 0; row < tableInfo.NumberOfRows; row++)
                {
                    dumpOperation.DeclareDataRange((uint)(tableInfo.TableAddress.Offset + row * tableInfo.SizePerRowInBytes), tableInfo.SizePerRowInBytes, "Row " + (row + 1));
                }
                
                sizeOffset++;
            }

            // The whole count block is sizeOffset*4 bytes; with three present tables that is 12
            // bytes starting at 0x18.
            dumpOperation.DeclareDataRange(MetadataHeapAddress + 0x18, sizeOffset*4, "Table row counts");
        }


        /// <summary>
        /// Fills every layout field from an existing header. The parent module must be stored
        /// before the width calculations run, because GetTableIndexSize reads it when
        /// ComputeTableAddresses sizes rows.
        /// </summary>
        public void ReadFromMetadataHeapHeader(CilAddress metadataHeapAddress, CilModule parentModule)
        {
            MetadataHeapAddress = metadataHeapAddress;
            _parentModule = parentModule;

            // HeapSizes is the byte at offset 0x06. For example, a value of 0x05 gives 4-byte
            // string and blob indexes and 2-byte GUID indexes.
            byte heapSizes = (metadataHeapAddress + 0x06).ReadByte();
            StringHeapIndexSize = (byte)((heapSizes & 0x01) == 0 ? 2 : 4);
            GuidHeapIndexSize = (byte)((heapSizes & 0x02) == 0 ? 2 : 4);
            BlobHeapIndexSize = (byte)((heapSizes & 0x04) == 0 ? 2 : 4);

            // The Valid mask: bit i set means table id i is present and has a row count in the
            // header.
            ulong presentTables = (metadataHeapAddress + 0x08).ReadUInt64();

            CilAddress tableDescriptorAddress = metadataHeapAddress + (uint)0x18;
            int maxTables = TableInfo.Length;
            // The mask is shifted right once per id so that bit 0 always tests the current id. The
            // descriptor address moves only for present tables, because counts are stored only for
            // them. For example, a mask of 0b101 reads Module's count at 0x18 and TypeDef's at
            // 0x1C.
            for (byte i = 0; i < maxTables; i++)
            {
                if ((presentTables & 1) == 1)
                {
                    TableInfo[i].TableExists = true;
                    TableInfo[i].NumberOfRows = tableDescriptorAddress.ReadUInt32();
                    tableDescriptorAddress += 4;
                }

                presentTables >>= 1;
            }

            // Coded index widths depend on every row count, so they can only be worked out after
            // the whole mask has been read.
            CalculateCodedIndexSizes(parentModule);
            // After the loop the descriptor address sits just past the last count, which is where
            // the table rows begin.
            _tableDataStartAddress = tableDescriptorAddress;
            ComputeTableAddresses();
        }


        /// <summary>
        /// Walks the tables in id order and assigns each one the running address. A table's address
        /// plus its row count times its row width gives the next table's start. Row widths depend
        /// on the index widths, so those must be set before this is called.
        /// </summary>
        public void ComputeTableAddresses()
        {
            int maxTables = TableInfo.Length;
            CilAddress currentTableStartAddress = _tableDataStartAddress;
            for (byte i = 0; i < maxTables; i++)
            {
                // Absent tables also get the current address, but they take no space, so the next
                // table starts at the same place.
                TableInfo[i].TableAddress = currentTableStartAddress;
                
                if (TableInfo[i].TableExists)
                {
                    // The row width is the sum of the column sizes, resolved against this
                    // structure's heap, table and coded index widths.
                    uint sizePerRow = Tables[i].GetTableRowSize(this);
                    TableInfo[i].SizePerRowInBytes = sizePerRow;
                    currentTableStartAddress += (sizePerRow * TableInfo[i].NumberOfRows);
                }
            }
        }


        /// <summary>
        /// Header size plus each entry's TableSizeInBytes, summed over all entries, present or not.
        /// </summary>
        public uint GetRawMetadataHeapSize()
        {
            uint size = GetMetadataHeapHeaderSize();
            for (int i = 0; i < TableInfo.Length; i++)
            {
                size += TableInfo[i].TableSizeInBytes;
            }

            return size;
        }


        /// <summary>
        /// The same total passed through AlignToMultipleOf4 before it is used as the heap size.
        /// </summary>
        public uint GetMetadataHeapSize()
        {
            return GetRawMetadataHeapSize().AlignToMultipleOf4();
        }


        /// <summary>
        /// Computes the header size on its own: 0x18 fixed bytes plus 4 for each present table. For
        /// example, three present tables give 0x18 + 12 = 36 bytes.
        /// </summary>
        public uint GetMetadataHeapHeaderSize()
        {
            uint numberOfTables = 0;
            int maxTables = TableInfo.Length;
            for (int i = 0; i < maxTables; i++)
            {
                if (TableInfo[i].TableExists)
                {
                    numberOfTables++;
                }
            }

            // 0x18 covers Reserved, MajorVersion, MinorVersion, HeapSizes, a reserved byte, and
            // the 8-byte Valid and Sorted masks, as labelled in DumpToText.
            return 0x18 + numberOfTables*4;
        }


        /// <summary>
        /// Rebuilds a header at the target from the current layout. It keeps the source's reserved,
        /// version and Sorted bytes and rewrites HeapSizes, Valid and the row counts.
        /// </summary>
        public void WriteToMetadataHeapHeader(CilAddress sourceMetadataHeapAddress, CilAddress targetMetadataHeapAddress)
        {
            // Copies the fixed 0x18 bytes first so that fields not rewritten below (versions,
            // Sorted) carry over from the source.
            targetMetadataHeapAddress.CopyBytes(sourceMetadataHeapAddress, 0x18);

            // The reverse of the read: each heap whose index width is 4 sets its bit, 0x01 for
            // strings, 0x02 for GUIDs and 0x04 for blobs.
            byte heapSizes = (byte)(StringHeapIndexSize == 4 ? 0x01 : 0x00);
            if (GuidHeapIndexSize == 4)
            {
                heapSizes |= 0x02;
            }
            if (BlobHeapIndexSize == 4)
            {
                heapSizes |= 0x04;
            }

            (targetMetadataHeapAddress + 0x06).WriteByte(heapSizes);

            int maxTables = TableInfo.Length;
            
            // Builds the mask from the highest id down: each present table sets bit 0, then the
            // whole mask shifts left. After the loop, table i's bit sits at position i+1.
            ulong presentTables = 0;
            for (int i = maxTables - 1; i >= 0; i--)
            {
                if (TableInfo[i].TableExists)
                {
                    presentTables |= 0x1;
                }
                presentTables <<= 1;
            }

            // The final right shift undoes the extra shift from the last iteration. For example,
            // with only ids 0 and 2 present the loop leaves 0b1010, and shifting gives 0b101.
            presentTables >>= 1;
            (targetMetadataHeapAddress + 0x08).WriteUInt64(presentTables);


            // Row counts are written packed, present tables only, in id order, the same layout
            // that ReadFromMetadataHeapHeader reads.
            CilAddress tableDescriptorAddress = targetMetadataHeapAddress + 0x18;
            for (int i = 0; i < maxTables; i++)
            {
                if (TableInfo[i].TableExists)
                {
                    tableDescriptorAddress.WriteUInt32(TableInfo[i].NumberOfRows);
                    tableDescriptorAddress.Advance(4);
                }
            }
            
            // Points table data just past the new counts. The header size can differ from the
            // source's, so ComputeTableAddresses should run after this so that table addresses
            // refer to the target.
            _tableDataStartAddress = tableDescriptorAddress;
        }


        /// <summary>
        /// For each of the 14 coded index kinds, takes the largest row count among the tables that
        /// kind can point to. The width is 2 bytes when that maximum is below the kind's
        /// Max16BitSize, otherwise 4.
        /// </summary>
        public void CalculateCodedIndexSizes(CilModule parentModule)
        {
            CodedIndexSizes = new uint[14];

            for (int codedIndexTypeValue = 0; codedIndexTypeValue < 14; codedIndexTypeValue++)
            {
                uint tableMax = 0;

                // The lookup supplies both the list of target tables and the row limit for 2-byte
                // encoding, which depends on how many tables share the index.
                CilCodedIndexTypeInfo codedIndexInfo = CilCodedIndexLookup.LookupCodedIndexInfo((CilCodedIndexType)codedIndexTypeValue);
                foreach (CilTableId tableId in codedIndexInfo.TargetedTables)
                {
                    uint tableSize = TableInfo[(byte) tableId].NumberOfRows;
                    if (tableSize > tableMax)
                    {
                        tableMax = tableSize;
                    }
                }

                // For example, if a kind targets tables with 100 and 300 rows, tableMax is 300,
                // and the width is 2 only if 300 is below that kind's Max16BitSize.
                CodedIndexSizes[codedIndexTypeValue] =
                    (uint)(tableMax < codedIndexInfo.Max16BitSize ? 2 : 4);
            }

            // Only HasCustomDebugInformation is widened to the parent module's width; every other
            // coded index kind uses this module's own row counts.
            if (parentModule != null)
            {
                CodedIndexSizes[(int) CilCodedIndexType.HasCustomDebugInformation] =
                    Math.Max(CodedIndexSizes[(int) CilCodedIndexType.HasCustomDebugInformation],
                             parentModule.GetCodedIndexSize(CilCodedIndexType.HasCustomDebugInformation));
            }
        }

        /// <summary>
        /// Looks up the column definition by table id and zero-based column position in the static
        /// layout.
        /// </summary>
        public CilTableColumn GetTableColumn(CilTableId table, int columnIndex)
        {
            return Tables[(byte) table].Columns[columnIndex];
        }


        /// <summary>
        /// Returns the address of one cell. It moves by whole rows for a 1-based rowIndex, then by
        /// the widths of the columns that come before columnIndex. SizePerRowInBytes must already
        /// be set by ComputeTableAddresses.
        /// </summary>
        public CilAddress GetTableFieldAddress(CilAddress tableBaseAddress, CilTableId table, int columnIndex, uint rowIndex)
        {
            CilTableColumnSet tableColumnSet = Tables[(byte)table];

            CilAddress fieldAddress = tableBaseAddress;
            // Row 1 starts at tableBaseAddress itself, since the offset is (rowIndex - 1) rows.
            fieldAddress.Advance(TableInfo[(byte) table].SizePerRowInBytes*(rowIndex - 1));

            // For example, with a row width of 14 and leading columns of 2 and 4 bytes, row 3,
            // column 2 lies 28 + 6 = 34 bytes past the base.
            for (int i = 0; i < columnIndex; i++)
            {
                fieldAddress.Advance(tableColumnSet.Columns[i].GetSize(this));
            }

            return fieldAddress;
        }
    }
}
