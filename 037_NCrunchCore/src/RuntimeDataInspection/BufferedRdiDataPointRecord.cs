/*
 * Decodes one data-point entry of the runtime data log into a named, typed value. The constructor
 * looks up the component's structure by mapping id, then finds the data point and its data
 * reference to get the name and type. It then reads the value from the bytes after the record
 * header, using that type. When the type is Ref, the value also becomes part of the scope
 * identity. The bytes read are added to the header bytes to give the packaged record size.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;
using nCrunch.Compiler.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class BufferedRdiDataPointRecord : IBufferedRdiLogRecord
    {
        private int _dataFileSize;

        public object DataValue;
        public RdiDataReferenceDataType DataType;
        public string Name;

        public RdiDataPoint DataPoint;

        public BufferedRdiDataPointRecord(RdiDataPointLogDataRecord record, UnsafeBitUnpacker unpacker, Dictionary<int,RdiComponentStructure> structuresByComponentMappingId, RdiLogFileDataCache logFileDataCache, int dataFileSize)
        {
            var structure = structuresByComponentMappingId.TryGet(record.ComponentMappingId);
            // A mapping id with no loaded structure cannot be interpreted, so construction fails
            // with RdiStructureNotFoundException instead of producing a partial record.
            if (structure == null)
                throw new RdiStructureNotFoundException(record.ComponentMappingId);

            _dataFileSize = dataFileSize;

            DataPoint = structure.DataPoints.GetElementByTransientId(record.DataPointTransientId);

            var dataReference = structure.DataReferences.GetDataReference(DataPoint.Reference);
            Name = dataReference.GetSimplifiedName();
            DataType = dataReference.DataType;

            InterprocessThreadId = record.InterprocessThreadId;

            var reader = unpacker.ToBinaryReader();
            // DataType must already be set, because it selects how many bytes are read and how
            // they are decoded.
            DataValue = readLogEntryValue(reader, DataType, logFileDataCache);

            // The cast holds because Ref values are read by the UInt32 case, so DataValue is a
            // boxed UInt32 here.
            if (DataType == RdiDataReferenceDataType.Ref)
                ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, DataPoint.ScopeTransientId, (UInt32)DataValue);
            else
                ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, DataPoint.ScopeTransientId, UInt32.MaxValue);

            // Computed after the value is read, so the value's bytes are counted too; for example,
            // 6 header bytes plus a 4-byte Int value pass 10 to GetFullPackagedRecordSize.
            RecordSize = (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)(unpacker.TotalBytesUnpacked + reader.TotalBytesRead));
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; private set; }
        public int RecordSize { get; private set; }
        public int InterprocessThreadId { get; private set; }
        public RdiFilePointer FilePosition { get; set; }
        /// <summary>
        /// Recomputed on every read from FilePosition, so it reflects the position assigned after
        /// construction.
        /// </summary>
        public UInt64 LogPosition => FilePosition.CalculateLogPosition(_dataFileSize);

        private object readLogEntryValue(UnsafeBinaryReader reader, RdiDataReferenceDataType dataType, RdiLogFileDataCache logFileDataCache)
        {
            switch (dataType)
            {
                case RdiDataReferenceDataType.Bool: return reader.ReadBoolean();
                case RdiDataReferenceDataType.Char: return reader.ReadChar();
                case RdiDataReferenceDataType.SByte: return reader.ReadSByte();
                case RdiDataReferenceDataType.Byte: return reader.ReadByte();

                case RdiDataReferenceDataType.Short: return reader.ReadInt16();
                case RdiDataReferenceDataType.UShort: return reader.ReadUInt16();
                case RdiDataReferenceDataType.Int: return reader.ReadInt32();
                case RdiDataReferenceDataType.UInt:
                case RdiDataReferenceDataType.Ref: return reader.ReadUInt32();
                case RdiDataReferenceDataType.Long: return reader.ReadInt64();
                case RdiDataReferenceDataType.ULong: return reader.ReadUInt64();
                case RdiDataReferenceDataType.Float: return reader.ReadSingle();
                case RdiDataReferenceDataType.Double: return reader.ReadDouble();
                case RdiDataReferenceDataType.String:
                    {
                        // A leading flag byte picks the encoding. A value of 1 means the string is
                        // stored elsewhere and is fetched through readStringPointer with the
                        // cache; any other value means the string follows inline.
                        var isFilePointer = reader.ReadByte();
                        if (isFilePointer == 1)
                            return readStringPointer(reader, logFileDataCache);
                        else
                            return reader.ReadString();
                    }
                case RdiDataReferenceDataType.Custom: return reader.ReadCustom();
                // NullPlaceholder consumes no bytes, so the record size then comes from the header
                // alone.
                case RdiDataReferenceDataType.NullPlaceholder: return null;
                default: throw new Exception("Unknown RDI data type: " + dataType.ToString());
            }
        }

        public override string ToString()
        {
            // DataValue may be null, for example for NullPlaceholder, hence the null-tolerant
            // conversion.
            return InterprocessThreadId + ": " +FilePosition.ContainerFileNumber + "/" + FilePosition.IndexInFile + ":DataValue: ScopeId=" + ScopeFrameIdentifier + ", " + Name + " = " + DataValue.ToStringWithNullTolerance();
        }
    }
}
