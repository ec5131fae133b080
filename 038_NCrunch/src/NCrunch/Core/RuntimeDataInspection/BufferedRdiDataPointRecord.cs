/*
 * Decodes one data-point record from a runtime data inspection log into a buffered form that holds
 * the captured value, its name and its data type. The constructor looks up the component structure
 * by the record's component mapping id, resolves the data point and its data reference, and then
 * reads the value from the payload. The read is done by a binary reader taken from the unpacker
 * and is chosen by the data type. The record size adds the bytes consumed by the unpacker and by
 * the reader. For scope-entry thread id values, the decoded value also becomes part of the scope
 * frame identifier.
 */
using System.Collections.Generic;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.Common;
using nCrunch.Common.Containers;
using nCrunch.TestRuntime.RuntimeDataInspection;
using nCrunch.TestRuntime.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class BufferedRdiDataPointRecord : IBufferedRdiLogRecord
    {
        /// <summary>
        /// Kept only so FilePosition can later be converted to a log position in LogPosition.
        /// </summary>
        private int _dataFileSize;
        public object DataValue;
        public RdiDataReferenceDataType DataType;
        public string Name;
        public RdiDataPoint DataPoint;

        public BufferedRdiDataPointRecord(
            RdiDataPointLogDataRecord record,
            UnsafeBitUnpacker unpacker,
            Dictionary<int, RdiComponentStructure> structuresByComponentMappingId, 
            RdiLogFileDataCache logFileDataCache,
            int dataFileSize)
        {
            // A missing structure ends construction with RdiStructureNotFoundException rather than
            // leaving the record half filled.
            var componentStructure = structuresByComponentMappingId.TryGet(record.ComponentMappingId);
            if (componentStructure == null)
                throw new RdiStructureNotFoundException(record.ComponentMappingId);

            _dataFileSize = dataFileSize;

            // DataType must be resolved from the data reference before the value is read, because
            // it decides how many bytes are consumed and how they are interpreted.
            DataPoint = componentStructure.DataPoints.GetElementByTransientId(record.DataPointTransientId);
            var dataReference = componentStructure.DataReferences.GetDataReference(DataPoint.Reference);
            Name = dataReference.GetSimplifiedName();
            DataType = dataReference.DataType;
            InterprocessThreadId = record.InterprocessThreadId;

            // The reader tracks its own TotalBytesRead, which is added to the unpacker's count
            // when the record size is computed.
            var binaryReader = unpacker.ToBinaryReader();
            DataValue = readLogEntryValue(binaryReader, DataType, logFileDataCache);

            // ScopeEntryThreadId values are read with ReadUInt32, so the boxed value really is a
            // uint and the unboxing cast below matches it exactly.
            if (DataType != RdiDataReferenceDataType.ScopeEntryThreadId)
                ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, DataPoint.ScopeTransientId);
            else
                ScopeFrameIdentifier = new RdiScopeFrameIdentifier(record.ComponentMappingId, DataPoint.ScopeTransientId, (uint)DataValue);

            // This is computed last because it needs both byte counts. For example, 10 bytes
            // unpacked plus 4 read gives a packaged size for 14 bytes.
            RecordSize = (int)RdiStructureSizes.GetFullPackagedRecordSize((uint)(unpacker.TotalBytesUnpacked + binaryReader.TotalBytesRead));
        }

        public RdiScopeFrameIdentifier ScopeFrameIdentifier { get; private set; }
        public int RecordSize { get; private set; }
        public int InterprocessThreadId { get; private set; }
        public RdiFilePointer FilePosition { get; set; }
        /// <summary>
        /// Recomputed on every access from the current FilePosition, so it reflects whatever
        /// position was assigned after construction.
        /// </summary>
        public ulong LogPosition => FilePosition.CalculateLogPosition(_dataFileSize);

        /// <summary>
        /// Each data type maps to exactly one read. UnsignedInt and ScopeEntryThreadId share the
        /// 4-byte unsigned read, EmptyObject consumes nothing and yields null, and an unlisted type
        /// throws, naming the type.
        /// </summary>
        private object readLogEntryValue(UnsafeBinaryReader reader, RdiDataReferenceDataType dataType, RdiLogFileDataCache logFileDataCache)
        {
            switch (dataType)
            {
                case RdiDataReferenceDataType.Boolean:
                    return reader.ReadBoolean();
                case RdiDataReferenceDataType.Char:
                    return reader.ReadChar();
                case RdiDataReferenceDataType.SignedByte:
                    return reader.ReadSByte();
                case RdiDataReferenceDataType.UnsignedByte:
                    return reader.ReadByte();
                case RdiDataReferenceDataType.SignedWord:
                    return reader.ReadInt16();
                case RdiDataReferenceDataType.UnsignedWord:
                    return reader.ReadUInt16();
                case RdiDataReferenceDataType.SignedInt:
                    return reader.ReadInt32();
                case RdiDataReferenceDataType.UnsignedInt:
                case RdiDataReferenceDataType.ScopeEntryThreadId:
                    return reader.ReadUInt32();
                case RdiDataReferenceDataType.SignedLong:
                    return reader.ReadInt64();
                case RdiDataReferenceDataType.UnsignedLong:
                    return reader.ReadUInt64();
                case RdiDataReferenceDataType.Single:
                    return reader.ReadSingle();
                case RdiDataReferenceDataType.Double:
                    return reader.ReadDouble();
                case RdiDataReferenceDataType.String:
                {
                    // A prefix byte of 1 sends the string through readStringPointer using the log
                    // file data cache. Any other prefix value means the string is stored inline
                    // and is read directly.
                    var hasExternalReference = reader.ReadByte();
                    if (hasExternalReference == 1)
                        return readStringPointer(reader, logFileDataCache);

                    return reader.ReadString();
                }
                case RdiDataReferenceDataType.Custom:
                    return reader.ReadCustom();
                case RdiDataReferenceDataType.EmptyObject:
                    return null;
                default:
                    throw new System.Exception("Unknown RDI data type: " + dataType);
            }
        }

        public override string ToString()
        {
            // The null-tolerant conversion matters because DataValue is null for EmptyObject data
            // points.
            return $"{InterprocessThreadId}: {FilePosition.ContainerFileNumber}/{FilePosition.IndexInFile}:DataValue: ScopeId={ScopeFrameIdentifier}, {Name} = {DataValue.ToStringWithNullTolerance()}";
        }
    }
}
