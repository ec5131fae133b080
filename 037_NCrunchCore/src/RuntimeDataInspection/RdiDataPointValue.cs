/*
 * A captured data point value that writes and reads itself through the serialization context. The
 * data point, name, type code and log position come first, then a type-specific encoding of Value,
 * then the nullable error message. Every supported type reaches the error-message step by jumping
 * to the Undefined case. Deserialize reads the same fields in the same order, so a change to one
 * method must be mirrored in the other, or later fields will be read from the wrong bytes.
 */
using nCrunch.Common.Serialization;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;

namespace nCrunch.Core.RuntimeDataInspection
{
    /// <summary>
    /// Declares RdiDataPoint as a type this one's serialization needs, matching the
    /// SerializeKnownType call below.
    /// </summary>
    [RequiresTypeForSerializationAttribute(typeof(RdiDataPoint))]
    public class RdiDataPointValue : ISelfSerializable
    {
        public RdiDataPoint DataPoint;
        /// <summary>
        /// Chooses how Value is encoded, so it must agree with Value's boxed runtime type.
        /// </summary>
        public RdiDataReferenceDataType DataType;
        /// <summary>
        /// A boxed value whose type depends on DataType: a RdiCustomDataTypePayload for custom
        /// types, a string or null for strings, and unused for the NotSet, Undetermined and
        /// Undefined codes.
        /// </summary>
        public object Value;
        public string Name;
        /// <summary>
        /// Written and read back for every type, not only the no-value codes.
        /// </summary>
        public string ErrorMessage;
        public ulong LogPosition;

        public void Serialize(SerializationContext context)
        {
            context.Serializer.SerializeKnownType<RdiDataPoint>(context, DataPoint, false, false);

            context.Writer.Write(Name);
            // The type code goes out as an int before the value, so the reader can pick the
            // matching branch.
            context.Writer.Write((int)DataType);
            context.Writer.Write(LogPosition);

            switch (DataType)
            {
                case RdiDataReferenceDataType.Boolean:
                    // An unboxing cast needs the exact boxed type: a boxed int under DataType
                    // Int64 throws InvalidCastException rather than widening.
                    context.Writer.Write((bool)Value);
                    // Each value case jumps to the Undefined case, so the error message always
                    // follows the value.
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Char:
                    context.Writer.Write((char)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.SByte:
                    context.Writer.Write((sbyte)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Byte:
                    context.Writer.Write((byte)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Int16:
                    context.Writer.Write((short)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.UInt16:
                    context.Writer.Write((ushort)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Int32:
                    context.Writer.Write((int)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                // A method call's Ref holds the called frame's index, a uint like UInt32.
                case RdiDataReferenceDataType.UInt32:
                case RdiDataReferenceDataType.Ref:
                    context.Writer.Write((uint)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                // A Guid takes its 16 bytes.
                case RdiDataReferenceDataType.Guid:
                    context.Writer.Write(((System.Guid)Value).ToByteArray());
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Int64:
                    context.Writer.Write((long)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.UInt64:
                    context.Writer.Write((ulong)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Single:
                    context.Writer.Write((float)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Double:
                    context.Writer.Write((double)Value);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.CustomDataType:
                    var payload = (RdiCustomDataTypePayload)Value;
                    // Custom data is length-prefixed: an int count, then the bytes, then the
                    // handler id, which the reader takes back as a ulong.
                    context.Writer.Write(payload.CustomData.Length);
                    context.Writer.Write(payload.CustomData);
                    context.Writer.Write(payload.RdiDataTypeHandlerId);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.String:
                    // A presence flag comes before the text so a null string survives the round
                    // trip; a lone false means null.
                    if (Value != null)
                    {
                        context.Writer.Write(true);
                        context.Writer.Write((string)Value);
                    }
                    else
                    {
                        context.Writer.Write(false);
                    }
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.NotSet:
                case RdiDataReferenceDataType.Undetermined:
                case RdiDataReferenceDataType.Undefined:
                    // The three no-value codes come here directly and write no value at all.
                    context.Writer.WriteNullableString(ErrorMessage);
                    break;

                default:
                    // Any other type code stops serialization with NotSupportedException.
                    throw new System.NotSupportedException();
            }
        }

        public void Deserialize(DeserializationContext context)
        {
            DataPoint = context.Serializer.DeserializeKnownType<RdiDataPoint>(context, false, false);
            Name = context.Reader.ReadString();
            // The int is cast straight to the enum; a code with no case here falls to the default
            // and throws.
            DataType = (RdiDataReferenceDataType)context.Reader.ReadInt32();
            LogPosition = context.Reader.ReadUInt64();

            switch (DataType)
            {
                case RdiDataReferenceDataType.Boolean:
                    Value = context.Reader.ReadBoolean();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Char:
                    Value = context.Reader.ReadChar();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.SByte:
                    Value = context.Reader.ReadSByte();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Byte:
                    Value = context.Reader.ReadByte();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Int16:
                    Value = context.Reader.ReadInt16();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.UInt16:
                    Value = context.Reader.ReadUInt16();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Int32:
                    Value = context.Reader.ReadInt32();
                    goto case RdiDataReferenceDataType.Undefined;

                // Ref is read back as a uint, mirroring the write.
                case RdiDataReferenceDataType.UInt32:
                case RdiDataReferenceDataType.Ref:
                    Value = context.Reader.ReadUInt32();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Guid:
                    // The 16 bytes written by ToByteArray rebuild the same Guid.
                    Value = new System.Guid(context.Reader.ReadBytes(16));
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Int64:
                    Value = context.Reader.ReadInt64();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.UInt64:
                    Value = context.Reader.ReadUInt64();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Single:
                    Value = context.Reader.ReadSingle();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.Double:
                    Value = context.Reader.ReadDouble();
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.CustomDataType:
                    var customDataLength = context.Reader.ReadInt32();
                    // The length read first tells ReadBytes how many payload bytes come before the
                    // 8-byte handler id.
                    var customData = context.Reader.ReadBytes(customDataLength);
                    var rdiDataHandlerId = context.Reader.ReadUInt64();
                    Value = new RdiCustomDataTypePayload(customData, rdiDataHandlerId);
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.String:
                    // The flag written by Serialize decides whether a string follows; if it does
                    // not, Value is set to null.
                    if (context.Reader.ReadBoolean())
                        Value = context.Reader.ReadString();
                    else
                        Value = null;
                    goto case RdiDataReferenceDataType.Undefined;

                case RdiDataReferenceDataType.NotSet:
                case RdiDataReferenceDataType.Undetermined:
                case RdiDataReferenceDataType.Undefined:
                    // For NotSet, Undetermined and Undefined only the message is read, and Value
                    // is left as it was.
                    ErrorMessage = context.Reader.ReadNullableString();
                    break;

                default:
                    throw new System.NotSupportedException();
            }
        }
    }
}
