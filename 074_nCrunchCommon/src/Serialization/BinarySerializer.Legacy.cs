/*
 * Turns object graphs into a byte stream and back, driven by a SerializationContract of known
 * types plus a secondary contract that each context builds for types it meets by name. Serialize
 * and Deserialize mirror each other step for step. A non-primitive slot starts with a null byte,
 * then comes an optional cache-table reference, then a type header when the static type is absent
 * or may have subtypes. The body follows, written by a primitive writer, a self-serializer, a
 * custom serializer or the contract's field list. Whole-object calls reuse one internal buffer. An
 * optional cache table, created from CacheTableFirstId and kept across calls, lets repeated
 * instances be written in full once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Serialization
{
    public class BinarySerializer
    {
        /// <summary>
        /// Win32 millisecond counter used only for the optional timing dictionaries; differences
        /// are taken as uint, so an interval that spans one wrap of the counter still comes out
        /// right.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        private readonly SerializationContract _contract;
        private readonly Type[] _emptyTypes = new Type[0];
        private readonly object[] _emptyObjects = new object[0];
        /// <summary>
        /// Shared by every GetSerializedData call on this instance and emptied by getResetBuffer
        /// first, so one call must finish and take its bytes before the next one starts.
        /// </summary>
        private readonly BufferStream _serializationBuffer = new BufferStream(65535);

        /// <summary>
        /// Optional per-type timing totals in milliseconds, shared by all serializers; null turns
        /// tracking off. Timing on both paths starts only when the serialization dictionary is set.
        /// </summary>
        public static IDictionary<Type, uint> TrackedSerializationTimeByType;
        public static IDictionary<Type, uint> TrackedDeserializationTimeByType;

        public BinarySerializer(SerializationContract contract)
        {
            _contract = contract;
        }

        public BinarySerializer(params Type[] contractTypes)
        {
            _contract = new SerializationContract(contractTypes);
        }

        /// <summary>
        /// Deep copy by round trip through the shared buffer. Field-list types are rebuilt without
        /// running constructors, so fields missing from the contract's field list come back with
        /// default values.
        /// </summary>
        public T Clone<T>(T serializableObject)
        {
            var serializedData = GetSerializedData(serializableObject);
            return Deserialize<T>(serializedData);
        }

        public SerializationContract Contract => _contract;

        /// <summary>
        /// Rewinds and truncates the shared buffer so bytes from a longer earlier result can't
        /// trail the new one.
        /// </summary>
        private BufferStream getResetBuffer()
        {
            _serializationBuffer.Position = 0;
            _serializationBuffer.SetLength(0);

            return _serializationBuffer;
        }

        #region Whole-object Serialization Methods

        /// <summary>
        /// cacheInstance routes the root through the cache table, which only happens when
        /// CacheTableFirstId is set.
        /// </summary>
        public byte[] GetSerializedData(object instance, bool cacheInstance = false)
        {
            var writer = new BufferWriter(getResetBuffer());
            Serialize(writer, instance, cacheInstance: cacheInstance);

            return _serializationBuffer.ToArray();
        }

        /// <summary>
        /// Reads with a new DeserializationContext, so its secondary contract starts empty and
        /// holds only the types this data names.
        /// </summary>
        public T Deserialize<T>(byte[] data, bool cacheInstance = false)
        {
            var reader = new BufferReader(new BufferStream(data));
            return (T)Deserialize(reader, cacheInstance: cacheInstance);
        }

        public object Deserialize(byte[] data, bool cacheInstance = false)
        {
            var reader = new BufferReader(new BufferStream(data));
            return Deserialize(reader, cacheInstance: cacheInstance);
        }

        #endregion

        #region Serialization Methods

        /// <summary>
        /// First id handed out by the cache table. While it is null, cacheInstance requests are
        /// ignored on both sides and the instance is written inline. It is read only when the table
        /// is first created, so changing it later has no effect on an existing table.
        /// </summary>
        public uint? CacheTableFirstId { get; set; }

        /// <summary>
        /// Creates a new SerializationContext per call, so types added to the secondary contract
        /// here are unknown to other calls; use the context overload to share one context across
        /// several values. forceContractedTypesOnly turns a known type missing from the contract
        /// into an error instead of writing its name.
        /// </summary>
        public void Serialize(BufferWriter writer, object instance, Type knownInstanceType = null, bool cacheInstance = false, bool forceContractedTypesOnly = false)
        {
            var context = new SerializationContext(this, writer, forceContractedTypesOnly);
            Serialize(context, instance, knownInstanceType, cacheInstance);
        }

        public void SerializeKnownType<T>(SerializationContext context, object instance, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            Serialize(context, instance, typeof(T), cacheInstance, cacheCollectionContents);
        }

        /// <summary>
        /// For a primitive known type nothing precedes the value, since the reader knows its type
        /// and it is never null. Otherwise one byte marks null (0) or present (1): a null
        /// class-typed field costs one 0 byte and nothing else. A present cached instance is then
        /// handed to the cache table, which writes its id and, on first sight, its body.
        /// </summary>
        public void Serialize(SerializationContext context, object instance, Type knownInstanceType = null, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            if (knownInstanceType == null || !ExecutionPlatform.IsPrimitive(knownInstanceType))
            {
                if (instance == null)
                {
                    context.Writer.Write((byte)0);
                    return;
                }

                context.Writer.Write((byte)1);

                if (cacheInstance && CacheTableFirstId != null)
                {
                    SerializationCacheTable.WriteCachedInstance(context, instance, knownInstanceType);
                    return;
                }
            }

            WriteInstance(context, instance, knownInstanceType, cacheCollectionContents);
        }

        /// <summary>
        /// Copies raw memory eight bytes at a time and then the tail; e.g. size 20 writes two Int64
        /// words (16 bytes) and four single bytes. The pointer must cover at least size readable
        /// bytes.
        /// </summary>
        public unsafe void WriteMemory(SerializationContext context, byte* memory, int size)
        {
            var wordMemory = (long*)memory;

            for (var remainingWords = size / 8; remainingWords > 0; remainingWords--)
            {
                var word = *wordMemory;
                context.Writer.Write(word);
                wordMemory++;
            }

            var remainingBytes = size % 8;
            var byteMemory = (byte*)wordMemory;

            for (; remainingBytes > 0; remainingBytes--)
            {
                var nextMemory = *byteMemory;
                context.Writer.Write(nextMemory);
                byteMemory++;
            }
        }

        /// <summary>
        /// Mirror of WriteMemory with the same split into Int64 words and trailing bytes, so size
        /// must equal the size written; readTo must cover at least size writable bytes.
        /// </summary>
        public unsafe void ReadMemory(DeserializationContext context, byte* readTo, int size)
        {
            var wordMemory = (long*)readTo;

            for (var remainingWords = size / 8; remainingWords > 0; remainingWords--)
            {
                *wordMemory = context.Reader.ReadInt64();
                wordMemory++;
            }

            var remainingBytes = size % 8;
            var byteMemory = (byte*)wordMemory;

            for (; remainingBytes > 0; remainingBytes--)
            {
                *byteMemory = context.Reader.ReadByte();
                byteMemory++;
            }
        }

        #endregion

        #region Writing Implementation

        /// <summary>
        /// Writes the type header when needed and then the body. With no known type a header is
        /// always written. With a known type, a header appears only when the type is in neither
        /// contract (full name) or may have subtypes (id of the runtime type). Both can happen,
        /// giving two headers in a row, which ReadInstanceUsingContract reads in the same order.
        /// </summary>
        internal void WriteInstance(SerializationContext context, object instance, Type knownInstanceType, bool cacheCollectionContents)
        {
            SerializationContractType type;

            if (knownInstanceType == null)
            {
                var instanceType = getInstanceType(instance);
                type = lookupAndWriteContractType(context, instanceType);
            }
            else
            {
                // Looked up in the main contract first, then among the types this context has
                // already added by name.
                type = _contract.TryLookupContractTypeByClrType(knownInstanceType) ?? 
                       context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeByClrType(knownInstanceType);

                if (type == null)
                {
                    // Only a known type reaches this check; a type taken from the runtime instance
                    // is added by name without it.
                    if (context.ForceContractedTypesOnly)
                        throw new SerializationException("Type " + knownInstanceType + " is not represented in the serialization contract");

                    type = writeNewContract(context, knownInstanceType);
                }

                // Re-resolves from the actual instance so a subtype is written with its own
                // fields; the reader reads this extra header too.
                if (type.HasPotentialInheritors)
                    type = lookupAndWriteContractType(context, getInstanceType(instance));
            }

            // Nested values started from this call are timed on their own as well, so a parent's
            // total includes its children's time.
            var timeStart = 0u;
            if (TrackedSerializationTimeByType != null)
                timeStart = GetTickCount();

            // Body choice in this order; readInstance tests the same flags in the same order, so
            // both sides pick the same path for a type that has more than one.
            if (type.IsPrimitive)
                writePrimitiveType(context.Writer, instance);
            else if (type.IsSelfSerializable)
                type.SelfSerialize(instance, context);
            else if (type.CustomTypeSerializer != null)
                type.CustomTypeSerializer.Serialize(context, type, instance, cacheCollectionContents);
            else
            {
                // The field list belongs to exactly type.ClrType, so an instance of any other
                // type, such as a subtype, is refused.
                if (instance.GetType() != type.ClrType)
                    throw new SerializationException("Instance type does not match expected type (" + instance.GetType() + " != " + type.ClrType + ")");

                // Fields go out in contract order with no names or counts;
                // deserializeInstanceFields must walk the same list.
                foreach (var field in type.Fields)
                {
                    var fieldValue = field.PhysicalField.GetValue(instance);
                    // A field whose contract type may have subtypes is written with no known type,
                    // forcing a null byte and a full type header. Otherwise the declared type lets
                    // a primitive skip both and other types skip the header.
                    Serialize(context, fieldValue, field.ContractFieldType.HasPotentialInheritors ? null : field.PhysicalFieldType, field.CacheInstances, field.CacheCollectionContents);
                }
            }

            if (TrackedSerializationTimeByType != null)
                trackSerializationAction(TrackedSerializationTimeByType, type.ClrType, timeStart);
        }

        /// <summary>
        /// Writes the id of a type found in either contract, or the name of a new one. Adding it to
        /// the context's secondary contract means later values of that type in the same context
        /// only carry an id.
        /// </summary>
        private SerializationContractType lookupAndWriteContractType(SerializationContext context, Type instanceType)
        {
            var type = _contract.TryLookupContractTypeByClrType(instanceType) ?? 
                       context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeByClrType(instanceType);

            if (type == null)
                type = writeNewContract(context, instanceType);
            else
                context.Writer.Write(type.TypeId);

            return type;
        }

        private SerializationContractType writeNewContract(SerializationContext context, Type instanceType)
        {
            var type = context.DynamicallyConstructedSecondaryContract.AddTypeToContract(instanceType, true);

            // 0xFFFF marks a type sent by name; readContractType tests for it before looking up
            // ids, so no contract type can be read back under that id.
            context.Writer.Write((ushort)0xFFFF);
            context.Writer.Write(instanceType.AssemblyQualifiedName);

            return type;
        }

        private bool instanceIsOfInterfaceType(object instance, Type interfaceType)
        {
            if (!ExecutionPlatform.IsInterface(interfaceType))
                return false;

            return instance.GetType().GetInterfaces().Any(i => i == interfaceType);
        }

        /// <summary>
        /// Objects of type Type are instances of the runtime's internal subclass, which
        /// typeof(Type).GetType() returns; they are mapped to Type so lookups use the public type.
        /// </summary>
        private Type getInstanceType(object instance)
        {
            var instanceType = instance.GetType();

            if (instanceType == typeof(Type).GetType())
                return typeof(Type);

            return instanceType;
        }

        private SerializationCacheTable _serializationCacheTable;

        /// <summary>
        /// Created on first use from CacheTableFirstId; Nullable.Value throws when it is null, so
        /// the id must be set before first use, GetStringCacheTableData included.
        /// </summary>
        private SerializationCacheTable SerializationCacheTable
        {
            get
            {
                if (_serializationCacheTable == null)
                    _serializationCacheTable = new SerializationCacheTable(CacheTableFirstId.Value);

                return _serializationCacheTable;
            }
        }

        /// <summary>
        /// Dispatches on the value's runtime type; readPrimitiveType must read each type at the
        /// same width. IntPtr always takes eight bytes.
        /// </summary>
        private void writePrimitiveType(BufferWriter writer, object value)
        {
            var type = value.GetType();

            if (type == typeof(int))
                writer.Write((int)value);
            else if (type == typeof(bool))
                writer.Write((bool)value);
            else if (type == typeof(string))
                writer.Write((string)value);
            else if (type == typeof(long))
                writer.Write((long)value);
            else if (type == typeof(ulong))
                writer.Write((ulong)value);
            else if (type == typeof(uint))
                writer.Write((uint)value);
            else if (type == typeof(short))
                writer.Write((short)value);
            else if (type == typeof(ushort))
                writer.Write((ushort)value);
            else if (type == typeof(byte))
                writer.Write((byte)value);
            else if (type == typeof(sbyte))
                writer.Write((sbyte)value);
            else if (type == typeof(float))
                writer.Write((float)value);
            else if (type == typeof(double))
                writer.Write((double)value);
            else if (type == typeof(char))
                writer.Write((char)value);
            else if (type == typeof(IntPtr))
                writer.Write(((IntPtr)value).ToInt64());
            else throw new SerializationException("Unknown primitive type: " + type.FullName);
        }

        #endregion

        #region Reading Implementation

        /// <summary>
        /// Adds the milliseconds since timeStart to the type's total: a total of 40 plus a call
        /// from tick 1000 to 1015 stores 55. The lock guards the static dictionary that every
        /// serializer shares.
        /// </summary>
        private void trackSerializationAction(IDictionary<Type, uint> actionCounter, Type type, uint timeStart)
        {
            lock (actionCounter)
            {
                var existingTimeSpent = 0u;
                if (!actionCounter.TryGetValue(type, out existingTimeSpent))
                    existingTimeSpent = 0;

                existingTimeSpent += GetTickCount() - timeStart;
                actionCounter[type] = existingTimeSpent;
            }
        }

        /// <summary>
        /// Reader for data written by Serialize(BufferWriter...), which also uses one fresh
        /// context.
        /// </summary>
        public object Deserialize(BufferReader reader, Type knownInstanceType = null, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            var context = new DeserializationContext(this, reader);
            return Deserialize(context, knownInstanceType, cacheInstance, cacheCollectionContents);
        }

        public T DeserializeKnownType<T>(DeserializationContext context, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            return (T)Deserialize(context, typeof(T), cacheInstance, cacheCollectionContents);
        }

        /// <summary>
        /// Must be called with the same known type and cacheInstance flag the writer used, or the
        /// null byte and cache id are misread. Passing -1 as the table id leaves the result
        /// unindexed.
        /// </summary>
        public object Deserialize(DeserializationContext context, Type knownInstanceType = null, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            if (knownInstanceType == null || !ExecutionPlatform.IsPrimitive(knownInstanceType))
            {
                var nullIndicator = context.Reader.ReadByte();
                if (nullIndicator == 0)
                    return null;

                if (cacheInstance && CacheTableFirstId != null)
                        return SerializationCacheTable.ReadCachedInstance(context, knownInstanceType);
            }

            return ReadInstanceUsingContract(context, knownInstanceType, cacheCollectionContents, -1);
        }

        /// <summary>
        /// cacheTableId is -1 for uncached values, or the id the cache table just read, so the new
        /// object can be indexed before its fields are read.
        /// </summary>
        internal object ReadInstanceUsingContract(DeserializationContext context, Type knownInstanceType, bool cacheCollectionContents, int cacheTableId)
        {
            SerializationContractType type;

            if (knownInstanceType == null)
                type = readContractType(context);
            else
            {
                type = _contract.TryLookupContractTypeByClrType(knownInstanceType) ?? context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeByClrType(knownInstanceType);

                // A known type missing from both contracts means the writer sent its name here, so
                // that header is read.
                if (type == null)
                    type = readContractType(context);

                if (type.HasPotentialInheritors)
                    type = readContractType(context);
            }

            var timeStart = 0u;
            if (TrackedSerializationTimeByType != null)
                timeStart = GetTickCount();

            var result = readInstance(context, cacheCollectionContents, type, cacheTableId);

            // The start time is taken when the serialization dictionary is set, and the time is
            // recorded in the deserialization dictionary. Recording therefore needs both dictionaries to be set.
            if (TrackedSerializationTimeByType != null && TrackedDeserializationTimeByType != null)
                trackSerializationAction(TrackedDeserializationTimeByType, type.ClrType, timeStart);

            return result;
        }

        /// <summary>
        /// Reads a two-byte type id. The 0xFFFF marker is followed by an assembly-qualified name,
        /// which is resolved and added to this context's secondary contract, mirroring
        /// writeNewContract. Any other id must exist in one of the contracts.
        /// </summary>
        private SerializationContractType readContractType(DeserializationContext context)
        {
            var typeId = context.Reader.ReadUInt16();
            if (typeId == 0xFFFF)
            {
                var typeString = context.Reader.ReadString();
                var type = ConvertTypeStringToType(typeString);

                return context.DynamicallyConstructedSecondaryContract.AddTypeToContract(type, true);
            }

            var contractType = _contract.TryLookupContractTypeById(typeId) ?? context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeById(typeId);
            if (contractType == null)
                throw new SerializationException("Cannot find contract with id: " + typeId);

            return contractType;
        }

        /// <summary>
        /// Objects built by createInstance are indexed there before their contents are read, so a
        /// reference back to the object from inside itself resolves through the cache table.
        /// </summary>
        private object readInstance(DeserializationContext context, bool cacheCollectionContents, SerializationContractType contractType, int cacheTableId)
        {
            object instance;

            if (contractType.IsPrimitive)
            {
                instance = readPrimitiveType(context.Reader, contractType.ClrType);
            }
            else if (contractType.IsSelfSerializable)
            {
                instance = createInstance(contractType, cacheTableId);
                contractType.SelfDeserialize(instance, context);
            }
            else if (contractType.CustomTypeSerializer != null)
                instance = contractType.CustomTypeSerializer.Deserialize(context, contractType, cacheCollectionContents);
            else
            {
                instance = createInstance(contractType, cacheTableId);
                deserializeInstanceFields(context, contractType, instance);
            }

            // Covers primitive and custom-serializer results, which are indexed only once
            // complete.
            if (cacheTableId >= 0)
                SerializationCacheTable.AddInstanceToIndex(instance, cacheTableId);

            return instance;
        }

        /// <summary>
        /// Allocates without running any constructor or field initializer, so fields not filled
        /// from the stream keep default values. Failures are rethrown as SerializationException
        /// naming the type.
        /// </summary>
        private object createInstance(SerializationContractType contractType, int cacheTableId)
        {
            object instance;

            try
            {
                instance = FormatterServices.GetUninitializedObject(contractType.ClrType);
            }
            catch (Exception ex)
            {
                throw new SerializationException("Unable to deserialize object of type '" + contractType.ClrType.FullName + "'.  An exception was thrown: " + ex);
            }

            if (cacheTableId >= 0)
            {
                SerializationCacheTable.AddInstanceToIndex(instance, cacheTableId);
                cacheTableId = -1;
            }

            return instance;
        }

        private object createObjectUsingConstructor(SerializationContractType contractType)
        {
            if (contractType.IsEnum)
                return Enum.ToObject(contractType.ClrType, 0);

            if (contractType.Constructor == null)
                return Activator.CreateInstance(contractType.ClrType);

            return contractType.Constructor.Invoke(_emptyObjects);
        }

        /// <summary>
        /// Reads fields in contract order with the same known-type choice as WriteInstance, so both
        /// sides agree on whether a null byte and type header precede each value.
        /// </summary>
        private void deserializeInstanceFields(DeserializationContext context, SerializationContractType contractType, object instance)
        {
            foreach (var field in contractType.Fields)
            {
                var fieldValue = Deserialize(context, field.ContractFieldType.HasPotentialInheritors ? null : field.PhysicalFieldType, field.CacheInstances, field.CacheCollectionContents);
                field.PhysicalField.SetValue(instance, fieldValue);
            }
        }

        /// <summary>
        /// Paired with writePrimitiveType; each branch reads the width written there, e.g. IntPtr
        /// from eight bytes.
        /// </summary>
        private object readPrimitiveType(BufferReader reader, Type clrType)
        {
            if (clrType == typeof(int)) return reader.ReadInt32();
            if (clrType == typeof(bool)) return reader.ReadBoolean();
            if (clrType == typeof(string)) return reader.ReadString();
            if (clrType == typeof(long)) return reader.ReadInt64();
            if (clrType == typeof(ulong)) return reader.ReadUInt64();
            if (clrType == typeof(uint)) return reader.ReadUInt32();
            if (clrType == typeof(short)) return reader.ReadInt16();
            if (clrType == typeof(ushort)) return reader.ReadUInt16();
            if (clrType == typeof(byte)) return reader.ReadByte();
            if (clrType == typeof(sbyte)) return reader.ReadSByte();
            if (clrType == typeof(float)) return reader.ReadSingle();
            if (clrType == typeof(double)) return reader.ReadDouble();
            if (clrType == typeof(char)) return reader.ReadChar();
            if (clrType == typeof(IntPtr)) return new IntPtr(reader.ReadInt64());
            
            throw new SerializationException("Unknown primitive type: " + clrType.FullName);
        }

        /// <summary>
        /// Tries the name as converted by QualifiedNameConverter.ToNet6, then the name as stored.
        /// Type.GetType returns null for an unresolved name, so if both fail a
        /// SerializationException is thrown.
        /// </summary>
        public static Type ConvertTypeStringToType(string typeName)
        {
            var typeNameToUse = typeName;

            var type = Type.GetType(QualifiedNameConverter.ToNet6(typeNameToUse))
                       ?? Type.GetType(typeNameToUse);

            if (type == null)
                throw new SerializationException("Cannot find type to deserialize: " + typeNameToUse); 
            
            return type;
        }

        #endregion

        #region Generic Object Deserialization Methods

        /// <summary>
        /// The cast throws InvalidCastException if the stored value isn't a T.
        /// </summary>
        public T Deserialize<T>(BufferReader reader)
        {
            return (T)Deserialize(reader);
        }

        public T Deserialize<T>(DeserializationContext context)
        {
            return (T)Deserialize(context);
        }

        /// <summary>
        /// Reads an Int32 count, then that many values, each through a new DeserializationContext.
        /// Pair it with SerializeList(BufferWriter...), which gives each element its own context. A
        /// negative count makes the List constructor throw.
        /// </summary>
        public List<T> DeserializeList<T>(BufferReader reader)
        {
            var count = reader.ReadInt32();
            var list = new List<T>(count);

            while (count-- > 0)
                list.Add((T)Deserialize(reader));

            return list;
        }
        
        /// <summary>
        /// Same layout, but all elements share one context, so a type named once is read by id
        /// afterward; pair only with SerializeList(SerializationContext...).
        /// </summary>
        public List<T> DeserializeList<T>(DeserializationContext context)
        {
            var count = context.Reader.ReadInt32();
            var list = new List<T>(count);

            while (count-- > 0)
                list.Add((T)Deserialize(context));

            return list;
        }

        #endregion

        #region Generic Object Serialization Methods

        /// <summary>
        /// Count as Int32, then each element with no known type, so every element carries a null
        /// byte and a type header.
        /// </summary>
        public void SerializeList<T>(BufferWriter writer, IList<T> list)
        {
            writer.Write(list.Count);

            foreach (var element in list)
                Serialize(writer, element);
        }

        public void SerializeList<T>(SerializationContext context, IList<T> list)
        {
            context.Writer.Write(list.Count);

            foreach (var element in list)
                Serialize(context, element);
        }

        #endregion

        #region Cache Table Methods

        public byte[] GetStringCacheTableData()
        {
            // Serializes the cache table itself with a serializer whose contract holds only
            // SerializationCacheTable, so another serializer can take over its ids and instances
            // through SetStringCacheTableData.
            var serializer = new BinarySerializer(typeof(SerializationCacheTable));
            return serializer.GetSerializedData(SerializationCacheTable);
        }

        /// <summary>
        /// Replaces any current table, so CacheTableFirstId is no longer consulted for it.
        /// </summary>
        public void SetStringCacheTableData(byte[] data)
        {
            var serializer = new BinarySerializer(typeof(SerializationCacheTable));
            _serializationCacheTable = serializer.Deserialize<SerializationCacheTable>(data);
        }

        #endregion
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CacheForSerializationAttribute : Attribute
    {
        public CacheForSerializationAttribute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CacheContentsForSerializationAttribute : Attribute
    {
        public CacheContentsForSerializationAttribute()
        {
        }
    }

    /// <summary>
    /// AllowMultiple lets one class or struct list several types; each attribute's type is fixed by
    /// its constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public class RequiresTypeForSerializationAttribute : Attribute
    {
        public RequiresTypeForSerializationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
