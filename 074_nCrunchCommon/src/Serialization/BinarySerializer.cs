/*
 * Turns object graphs into a compact byte stream and back, driven by a SerializationContract that
 * maps CLR types to numeric ids. Each value starts with a null marker byte, which is skipped when
 * the known type is primitive. Then comes either a cache-table reference, or a 16-bit type id
 * followed by the body; types outside the contract instead get the 65535 marker plus an
 * assembly-qualified name. A body comes from the primitive writer, a self-serializer, a custom
 * type serializer, or recursion over the contract's fields. Each top-level call builds a fresh
 * context whose secondary contract collects dynamically added types, so the writer and reader must
 * walk the same sequence of calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Reflection;
using System.Linq;
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// This binary serializer is intended to be used in scenarios where a fixed serialization contract (see the SerializationContract class)
    /// is available. It offers important benefits over standard .NET binary serializers; most notably in that the contract provides a
    /// predictable and unambiguous framework to which versioning can be applied, allowing two different assemblies expressing the same
    /// contract to share serialized data. It is also intended to be a more efficient serializer.
    /// </summary>
    public class BinarySerializer
    {
        /// <summary>
        /// Primary contract. Every lookup tries it first and falls back to the context's secondary
        /// contract.
        /// </summary>
        private readonly SerializationContract _contract;
        /// <summary>
        /// When set, only types in the primary contract are accepted and dynamic type markers are
        /// refused in both directions. validateNetworkType also rejects delegates and reflection
        /// types and checks that the type can be assigned to the expected type.
        /// </summary>
        private readonly bool _strictNetworkSerialization;

        private Type[] _emptyTypes = new Type[0];
        private object[] _emptyObjects = new object[0];

        /// <summary>
        /// Reused by every GetSerializedData call on this instance, so those calls must not
        /// overlap.
        /// </summary>
        private readonly BufferStream _serializationBuffer = new BufferStream(65535);

        /// <summary>
        /// GetTickCount returns the milliseconds since system start as a uint. It is used only for
        /// the optional timing tables.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        /// <summary>
        /// Defaults to non-strict mode.
        /// </summary>
        public BinarySerializer(SerializationContract contract)
            : this(contract, false)
        {
        }

        /// <summary>
        /// When either table is set, each WriteInstance or ReadInstanceUsingContract adds its
        /// elapsed ticks to the entry for its type. The tables are static, so every serializer
        /// shares them. Times are inclusive: a parent's time covers its nested fields, which are
        /// also counted under their own types.
        /// </summary>
        public static IDictionary<Type, uint> TrackedSerializationTimeByType;
        public static IDictionary<Type, uint> TrackedDeserializationTimeByType;

        /// <summary>
        /// Created lazily from CacheTableFirstId by the SerializationCacheTable property, or
        /// replaced outright by SetStringCacheTableData.
        /// </summary>
        private SerializationCacheTable _serializationCacheTable;

        public BinarySerializer(SerializationContract contract, bool strictNetworkSerialization)
        {
            _contract = contract;
            _strictNetworkSerialization = strictNetworkSerialization;
        }

        /// <summary>
        /// Builds a contract from the given types; strict network mode stays off.
        /// </summary>
        public BinarySerializer(params Type[] contractTypes)
        {
            _contract = new SerializationContract(contractTypes);
        }

        public bool IsStrictNetworkSerialization => _strictNetworkSerialization;

        /// <summary>
        /// Round-trips through the shared buffer. typeof(T) is passed only as the expected type, so
        /// the type id is still written and read, and a derived instance comes back as its own
        /// type.
        /// </summary>
        public T Clone<T>(T serializableObject)
        {
            byte[] buffer = GetSerializedData(serializableObject);

            return Deserialize<T>(buffer);
        }

        public SerializationContract Contract => _contract;

        private BufferStream getResetBuffer()
        {
            // Rewinding alone would leave the tail of a longer earlier payload behind; truncating
            // stops those bytes from trailing the new data.
            _serializationBuffer.Position = 0;
            _serializationBuffer.SetLength(0);
            return _serializationBuffer;
        }

        public byte[] GetSerializedData(object instance, bool cacheInstance = false)
        {
            // A new context for each call means dynamically added types are declared again in
            // every payload.
            BufferWriter writer = new BufferWriter(getResetBuffer());
            Serialize(writer, instance, cacheInstance: cacheInstance);

            return _serializationBuffer.ToArray();
        }

        public T Deserialize<T>(byte[] data, bool cacheInstance = false)
        {
            BufferReader reader = new BufferReader(new BufferStream(data));
            // typeof(T) goes in as the expected type, not the known type. The stream must
            // therefore carry a type id, and T only matters for the strict-mode assignability
            // check and the final cast.
            return (T) deserialize(reader, null, cacheInstance, false, typeof(T));
        }

        public object Deserialize(byte[] data, bool cacheInstance = false)
        {
            BufferReader reader = new BufferReader(new BufferStream(data));
            return Deserialize(reader, null, cacheInstance);
        }

        /// <summary>
        /// An optional parameter to permit scoping of InstanceState
        /// requests to a specific cache table (some context specific table
        /// that makes sense within the borders of the serializer's usage)
        /// </summary>
        public uint? CacheTableFirstId { get; set; }

        /// <summary>
        /// Serializes the instance according to the serialization contract. Any exceptions inside the graph
        /// will be thrown upward and are likely to be System.Runtime.Serialization.SerializationException's.
        ///
        /// If the knownInstanceType is supplied, the type will not be serialized and the contract entry of
        /// this type will be used. Note that this will cancel the potential of polymorphism in any hierarchy.
        ///
        /// If no CacheTableFirstId is set, the cacheInstance parameter has no meaning.
        /// </summary>
        public void Serialize(BufferWriter writer, object instance, Type knownInstanceType = null, bool cacheInstance = false, bool forceContractedTypesOnly = false)
        {
            // The context holds the secondary contract for this one call, so nested writes made
            // through it share their dynamic type declarations.
            var context = new SerializationContext(this, writer, forceContractedTypesOnly);
            Serialize(context, instance, knownInstanceType, cacheInstance);
        }

        /// <summary>
        /// Serializes the instance according to the serialization contract. Any exceptions inside the graph
        /// will be thrown upward and are likely to be System.Runtime.Serialization.SerializationException's.
        ///
        /// If the knownInstanceType is supplied, the type will not be serialized and the contract entry of
        /// this type will be used. Note that this will cancel the potential of polymorphism in any hierarchy.
        ///
        /// If no CacheTableFirstId is set, the cacheInstance parameter has no meaning.
        /// </summary>
        public void SerializeKnownType<T>(SerializationContext context, T instance, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            Serialize(context, instance, typeof(T), cacheInstance, cacheCollectionContents);
        }

        public void Serialize(SerializationContext context, object instance, Type knownInstanceType = null, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            // For a non-primitive or absent known type, byte 0 stands for null and byte 1 for a
            // value. With a primitive known type no marker is written, so the reader must pass the
            // same type to stay aligned. Caching applies only when CacheTableFirstId has a value;
            // the cache table then writes either an existing id or a new id plus the body.
            if (knownInstanceType == null || !ExecutionPlatform.IsPrimitive(knownInstanceType))
            {
                if (instance == null)
                {
                    context.Writer.Write((byte)0);
                    return;
                }

                context.Writer.Write((byte)1);

                if (cacheInstance && CacheTableFirstId.HasValue)
                {
                    SerializationCacheTable.WriteCachedInstance(context, instance, knownInstanceType);
                    return;
                }
            }

            WriteInstance(context, instance, knownInstanceType, cacheCollectionContents);
        }

        /// <summary>
        /// Copies raw memory as size/8 longs followed by size%8 single bytes; for example, size 13
        /// writes one long and five bytes. The size itself isn't written, so ReadMemory must be
        /// called with the same size.
        /// </summary>
        public unsafe void WriteMemory(SerializationContext context, byte* memory, int size)
        {
            long* currentValue = (long*) memory;

            for (int longsRemaining = size/ 8; longsRemaining > 0; longsRemaining--)
            {
                var readValue = *currentValue;
                context.Writer.Write(readValue);
                currentValue++;
            }

            int remainingBytes = size  % 8;
            byte* currentByteValue = (byte*) currentValue;

            for (; remainingBytes > 0; remainingBytes--)
            {
                var readValue = *currentByteValue;
                context.Writer.Write(readValue);
                currentByteValue++;
            }
        }

        /// <summary>
        /// Mirrors WriteMemory by filling readTo with size/8 longs and then the remaining bytes;
        /// readTo must have room for size bytes.
        /// </summary>
        public unsafe void ReadMemory(DeserializationContext context, byte* readTo, int size)
        {
            long* currentWriteValue = (long*)readTo;

            for (int longsRemaining = size / 8; longsRemaining > 0; longsRemaining--)
            {
                *currentWriteValue = context.Reader.ReadInt64();
                currentWriteValue++;
            }

            int remainingBytes = size % 8;
            byte* currentByteValue = (byte*)currentWriteValue;

            for (; remainingBytes > 0; remainingBytes--)
            {
                *currentByteValue = context.Reader.ReadByte();
                currentByteValue++;
            }
        }


        /// <summary>
        /// Chooses the contract type first. With no known type it writes the runtime type's id.
        /// With a known type it writes nothing, unless the type is missing from both contracts
        /// (dynamic declaration) or may have inheritors, in which case the runtime type's id
        /// follows.
        /// </summary>
        internal void WriteInstance(SerializationContext context, object instance, Type knownInstanceType, bool cacheCollectionContents)
        {
            SerializationContractType contractType;

            if (knownInstanceType == null)
            {
                var instanceType = getInstanceType(instance);
                contractType = lookupAndWriteContractType(context, instanceType);
            }
            else
            {
                contractType = _contract.TryLookupContractTypeByClrType(knownInstanceType) ?? context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeByClrType(knownInstanceType);

                // We don't inject types unless necessary because it will break the idea of the "contract" which is supposed to be able to safely allow multiple
                // versions to negotiate when the core serialized contract matches. Since we don't know how dynamically-added types (ie: not in the contract) serialize,
                // we can't make this guarantee.
                // 
                // When the serializer's default contract is known by both sides, this will never happen
                if (contractType == null)
                {
                    // This check applies only when a known type is given;
                    // lookupAndWriteContractType does not consult ForceContractedTypesOnly.
                    if (context.ForceContractedTypesOnly)
                        throw new SerializationException("Type " + knownInstanceType + " is not represented in the serialization contract");
                    contractType = writeNewContract(context, knownInstanceType);
                }

                // A declared type that may be subclassed can't fix the body layout, so the actual
                // runtime type is written. ReadInstanceUsingContract reads it back at the same
                // point.
                if (contractType.HasPotentialInheritors)
                    contractType = lookupAndWriteContractType(context, getInstanceType(instance));

            }

            // Checks the resolved contract type rather than the declared one, so in strict mode a
            // subclass outside the primary contract is refused.
            validateNetworkType(contractType.ClrType, knownInstanceType);

            uint start = 0;
            if (TrackedSerializationTimeByType != null)
                start = GetTickCount();

            // The four body strategies are tested in this order. readInstance tests them in the
            // same order, so both sides pick the same one.
            if (contractType.IsPrimitive)
            {
                // Some nasty business to encode the primitive type <-> value directly in the stream (because they differ)
                writePrimitiveType(context.Writer, instance);
            }
            else if (contractType.IsSelfSerializable)
                contractType.SelfSerialize(instance, context);
            else if (contractType.CustomTypeSerializer != null)
                contractType.CustomTypeSerializer.Serialize(context, contractType, instance, cacheCollectionContents);
            else
            {
                // The field-by-field layout needs the exact contract type, because a subclass
                // could have fields that the contract doesn't list.
                if (instance.GetType() != contractType.ClrType)
                    throw new SerializationException("Instance type does not match expected type (" + instance.GetType() + " != " + contractType.ClrType + ")");

                foreach (var field in contractType.Fields)
                {
                    object fieldValue = field.PhysicalField.GetValue(instance);
                    // Fields whose contract type may have inheritors get a null known type, so a
                    // type id precedes the value; other fields write no type id. Each field's own
                    // cache flags are passed down.
                    Serialize(context, fieldValue, field.ContractFieldType.HasPotentialInheritors ? null : field.PhysicalFieldType, field.CacheInstances, field.CacheCollectionContents);
                }
            }

            if (TrackedSerializationTimeByType != null)
                trackSerializationAction(TrackedSerializationTimeByType, contractType.ClrType, start);
        }

        /// <summary>
        /// Writes the contract id if the type is known to either contract, and otherwise declares
        /// it dynamically; readContractType reverses both forms.
        /// </summary>
        private SerializationContractType lookupAndWriteContractType(SerializationContext context, Type instanceType)
        {
            SerializationContractType contractType = _contract.TryLookupContractTypeByClrType(instanceType) ?? context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeByClrType(instanceType);

            if (contractType == null)
                contractType = writeNewContract(context, instanceType);
            else
                context.Writer.Write(contractType.TypeId);

            return contractType;
        }

        /// <summary>
        /// Registers the type in this context's secondary contract and writes the 65535 marker with
        /// the assembly-qualified name. Later occurrences in the same context are found by lookup
        /// and written as their id. The reader resolves that id against the secondary contract it
        /// built from the same markers.
        /// </summary>
        private SerializationContractType writeNewContract(SerializationContext context, Type instanceType)
        {
            if (_strictNetworkSerialization)
                throw new SerializationException("Type is not declared in the network serialization contract: " + instanceType);

            var contractType = context.DynamicallyConstructedSecondaryContract.AddTypeToContract(instanceType, true);
            context.Writer.Write((ushort)65535);
            context.Writer.Write(instanceType.AssemblyQualifiedName);
            return contractType;
        }

        private bool instanceIsOfInterfaceType(object instance, Type interfaceType)
        {
            if (!ExecutionPlatform.IsInterface(interfaceType))
                return false;

            return instance.GetType().GetInterfaces().Any(i => i == interfaceType);
        }

        /// <summary>
        /// A runtime Type object reports an internal runtime type from GetType(). Mapping that back
        /// to typeof(Type) lets the contract entry for Type be found.
        /// </summary>
        private Type getInstanceType(object instance)
        {
            var instanceType = instance.GetType();
            if (instanceType == typeof(Type).GetType())
                return typeof(Type);

            return instanceType;
        }

        /// <summary>
        /// Built on first use, with CacheTableFirstId as the first id it hands out.
        /// </summary>
        private SerializationCacheTable SerializationCacheTable => _serializationCacheTable ?? (_serializationCacheTable = new (CacheTableFirstId.Value));

        /// <summary>
        /// Dispatches on the runtime type. Each branch must use the same width as its counterpart
        /// in readPrimitiveType, and IntPtr travels as a 64-bit value.
        /// </summary>
        private void writePrimitiveType(BufferWriter writer, object value)
        {
            var clrType = value.GetType();

            if (clrType == typeof(int))
                writer.Write((int)value);
            else if (clrType == typeof(bool))
                writer.Write((bool)value);
            else if (clrType == typeof(string))
                writer.Write((string)value);
            else if (clrType == typeof(long))
                writer.Write((long)value);
            else if (clrType == typeof(ulong))
                writer.Write((ulong)value);
            else if (clrType == typeof(uint))
                writer.Write((uint)value);
            else if (clrType == typeof(short))
                writer.Write((short)value);
            else if (clrType == typeof(ushort))
                writer.Write((ushort)value);
            else if (clrType == typeof(byte))
                writer.Write((byte)value);
            else if (clrType == typeof(sbyte))
                writer.Write((sbyte)value);
            else if (clrType == typeof(float))
                writer.Write((float)value);
            else if (clrType == typeof(double))
                writer.Write((double)value);
            else if (clrType == typeof (char))
                writer.Write((char) value);
            else if (clrType == typeof (IntPtr))
                writer.Write(((IntPtr) value).ToInt64());
            else
                throw new SerializationException("Unknown primitive type: " + clrType.FullName);
        }

        private void trackSerializationAction(IDictionary<Type, uint> actionCounter, Type type, uint timeStart)
        {
            // Locks the dictionary because the tables are static and shared by every serializer.
            // Unsigned subtraction keeps the difference correct across a tick counter wraparound:
            // a start of 4294967290 and an end of 5 give 11.
            lock (actionCounter)
            {
                uint time = 0;
                if (!actionCounter.TryGetValue(type, out time))
                    time = 0;

                time += GetTickCount() - timeStart;
                actionCounter[type] = time;
            }
        }


        public object Deserialize(BufferReader reader, Type knownInstanceType = null, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            return deserialize(reader, knownInstanceType, cacheInstance, cacheCollectionContents, null);
        }

        private object deserialize(BufferReader reader, Type knownInstanceType, bool cacheInstance, bool cacheCollectionContents, Type expectedInstanceType)
        {
            // A new context for each call, matching the per-call context used when writing through
            // a BufferWriter.
            var context = new DeserializationContext(this, reader);
            return deserialize(context, knownInstanceType, cacheInstance, cacheCollectionContents, expectedInstanceType);
        }

        /// <summary>
        /// avoids the object cast in the repeated calls for performance
        /// </summary>
        public T DeserializeKnownType<T>(DeserializationContext context, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            return (T) Deserialize(context, typeof(T), cacheInstance, cacheCollectionContents);
        }

        public object Deserialize(DeserializationContext context, Type knownInstanceType = null, bool cacheInstance = false, bool cacheCollectionContents = false)
        {
            return deserialize(context, knownInstanceType, cacheInstance, cacheCollectionContents, null);
        }

        private object deserialize(DeserializationContext context, Type knownInstanceType, bool cacheInstance, bool cacheCollectionContents, Type expectedInstanceType)
        {
            // Mirrors Serialize. It reads the null marker unless the known type is primitive, then
            // either resolves a cache-table entry or reads the instance from the contract, using
            // -1 as the no-cache id.
            if (knownInstanceType == null || !ExecutionPlatform.IsPrimitive(knownInstanceType))
            {
                var notNullIndicator = context.Reader.ReadByte();
                if (notNullIndicator == 0)
                    return null;
                    
                if (cacheInstance && CacheTableFirstId.HasValue)
                {
                    var cachedInstance = SerializationCacheTable.ReadCachedInstance(context, knownInstanceType, expectedInstanceType);
                    // An already-seen cached instance is returned without passing through
                    // ReadInstanceUsingContract, so strict mode checks its type here.
                    if (_strictNetworkSerialization)
                        validateNetworkType(getInstanceType(cachedInstance), expectedInstanceType ?? knownInstanceType);

                    return cachedInstance;
                }
            }

            return ReadInstanceUsingContract(context, knownInstanceType, cacheCollectionContents, -1, expectedInstanceType);
        }

        /// <summary>
        /// A cacheTableId of -1 means not cached. Any other value registers the new instance in the
        /// cache table under that id.
        /// </summary>
        internal object ReadInstanceUsingContract(DeserializationContext context, Type knownInstanceType, bool cacheCollectionContents, int cacheTableId, Type expectedInstanceType = null)
        {
            SerializationContractType contractType;

            if (knownInstanceType == null)
            {
                contractType = readContractType(context);
            }
            else
            {
                contractType = _contract.TryLookupContractTypeByClrType(knownInstanceType) ?? context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeByClrType(knownInstanceType);
                if (contractType == null)
                {
                    if (_strictNetworkSerialization)
                        throw new SerializationException("Type is not declared in the network serialization contract: " + knownInstanceType);

                    // Missing from both contracts means the writer declared the type dynamically,
                    // so its marker and name follow here.
                    contractType = readContractType(context);
                }

                // Must match the writer: a declared type with potential inheritors is followed by
                // the runtime type's id.
                if (contractType.HasPotentialInheritors)
                    contractType = readContractType(context);

            }

            validateNetworkType(contractType.ClrType, expectedInstanceType ?? knownInstanceType);

            uint start = 0;
            if (TrackedDeserializationTimeByType != null)
                start = GetTickCount();

            object result = readInstance(context, cacheCollectionContents, contractType, cacheTableId);

            if (TrackedDeserializationTimeByType != null)
                trackSerializationAction(TrackedDeserializationTimeByType, contractType.ClrType, start);

            return result;
        }

        /// <summary>
        /// Reads a 16-bit id. The value 65535 announces a dynamic declaration followed by an
        /// assembly-qualified name, which is added to this context's secondary contract so later
        /// ids for it resolve. Any other id is looked up in the primary contract first.
        /// </summary>
        private SerializationContractType readContractType(DeserializationContext context)
        {
            var typeId = context.Reader.ReadUInt16();

            if (typeId == 65535)
            {
                if (_strictNetworkSerialization)
                    throw new SerializationException("Dynamic type declarations are not allowed in network serialization");

                var clrType = ConvertTypeStringToType(context.Reader.ReadString());
                return context.DynamicallyConstructedSecondaryContract.AddTypeToContract(clrType, true);
            }

            var contractType = _contract.TryLookupContractTypeById(typeId) ?? context.DynamicallyConstructedSecondaryContract.TryLookupContractTypeById(typeId);
            if (contractType == null)
                throw new SerializationException("Cannot find contract with id: " + typeId);

            return contractType;
        }

        private void validateNetworkType(Type instanceType, Type expectedInstanceType)
        {
            // A no-op unless strict. It checks the primary contract only, then rejects delegate,
            // MemberInfo, Assembly and Module types, then requires the instance type to be
            // assignable to the expected type when one is given.
            if (!_strictNetworkSerialization)
                return;

            if (_contract.TryLookupContractTypeByClrType(instanceType) == null)
                throw new SerializationException("Type is not declared in the network serialization contract: " + instanceType);

            if (typeof(Delegate).IsAssignableFrom(instanceType) || typeof(MemberInfo).IsAssignableFrom(instanceType) || typeof(Assembly).IsAssignableFrom(instanceType) || typeof(Module).IsAssignableFrom(instanceType))
                throw new SerializationException("Delegates and reflection types are not allowed in network serialization: " + instanceType);

            if (expectedInstanceType != null && !expectedInstanceType.IsAssignableFrom(instanceType))
                throw new SerializationException("Network serialization type does not match the expected type: " + instanceType + " != " + expectedInstanceType);
        }

        public static Type ConvertTypeStringToType(string typeName)
        {
            var convertedTypeName = typeName;
            // Tries the name as converted by QualifiedNameConverter.ToNet6 first, then the name as
            // written. Type.GetType returns null when neither resolves, and that null becomes a
            // SerializationException.
            var result = Type.GetType(QualifiedNameConverter.ToNet6(convertedTypeName)) ?? Type.GetType(convertedTypeName);
            if (result == null)
                 throw new SerializationException("Cannot find type to deserialize: " + convertedTypeName);
            return result;
        }

        private object readInstance(DeserializationContext context, bool cacheCollectionContents, SerializationContractType contractType, int cacheTableId)
        {
            object result;

            // Uses the same strategy order as WriteInstance. Self-serialized and field-by-field
            // types start as uninitialized objects, so no constructor or field initializer runs;
            // the fields or SelfDeserialize must set all of the state.
            if (contractType.IsPrimitive)
            {
                result = readPrimitiveType(context.Reader, contractType.ClrType);
            }
            else if (contractType.IsSelfSerializable)
            {
                result = createInstance(contractType, cacheTableId);
                contractType.SelfDeserialize(result, context);
            }
            else if (contractType.CustomTypeSerializer != null)
            {
                result = contractType.CustomTypeSerializer.Deserialize(context, contractType, cacheCollectionContents);
            }
            else
            {
                result = createInstance(contractType, cacheTableId);
                // The instance is already in the cache index before its fields are read, so a
                // field that refers back to it by cache id resolves to this same object.
                deserializeInstanceFields(context, contractType, result);
            }

            // Covers the primitive and custom-serializer paths, which createInstance did not
            // register.
            if (cacheTableId >= 0)
                SerializationCacheTable.AddInstanceToIndex(result, cacheTableId);

            return result;
        }

        private object createInstance(SerializationContractType contractType, int cacheTableId)
        {
            object result;
            try
            {
                // GetUninitializedObject allocates without calling a constructor. Any failure is
                // rethrown as a SerializationException that carries the original exception text.
                result = FormatterServices.GetUninitializedObject(contractType.ClrType);
            }
            catch (Exception exception)
            {
                throw new SerializationException(
                    "Unable to deserialize object of type '" + contractType.ClrType.FullName + "'.  An exception was thrown: " + exception);
            }

            if (cacheTableId >= 0)
            {
                SerializationCacheTable.AddInstanceToIndex(result, cacheTableId);
                cacheTableId = -1;
            }

            return result;
        }

        private object createObjectUsingConstructor(SerializationContractType contractType)
        {
            if (contractType.IsEnum)
                return Enum.ToObject(contractType.ClrType, 0);
            if (contractType.Constructor == null)
                return Activator.CreateInstance(contractType.ClrType);

            return contractType.Constructor.Invoke(_emptyObjects);
        }

        private void deserializeInstanceFields(DeserializationContext context, SerializationContractType contractType, object instance)
        {
            foreach (var field in contractType.Fields)
            {
                // Passes the field type as the known type (unless its contract type may have
                // inheritors) and always as the expected type, so strict mode checks every field
                // value against its declared type.
                var readValue = deserialize(context, field.ContractFieldType.HasPotentialInheritors ? null : field.PhysicalFieldType, field.CacheInstances, field.CacheCollectionContents, field.PhysicalFieldType);
                field.PhysicalField.SetValue(instance, readValue);
            }
        }

        /// <summary>
        /// The reverse of writePrimitiveType, chosen by the contract's CLR type; an unlisted type
        /// throws.
        /// </summary>
        private object readPrimitiveType(BufferReader reader, Type clrType)
        {
            if (clrType == typeof (int))
                return reader.ReadInt32();
            if (clrType == typeof (bool))
                return reader.ReadBoolean();
            if (clrType == typeof (string))
                return reader.ReadString();
            if (clrType == typeof (long))
                return reader.ReadInt64();
            if (clrType == typeof (ulong))
                return reader.ReadUInt64();
            if (clrType == typeof (uint))
                return reader.ReadUInt32();
            if (clrType == typeof (short))
                return reader.ReadInt16();
            if (clrType == typeof (ushort))
                return reader.ReadUInt16();
            if (clrType == typeof (byte))
                return reader.ReadByte();
            if (clrType == typeof (sbyte))
                return reader.ReadSByte();
            if (clrType == typeof (float))
                return reader.ReadSingle();
            if (clrType == typeof (double))
                return reader.ReadDouble();
            if (clrType == typeof (char))
                return reader.ReadChar();
            if (clrType == typeof (IntPtr))
                return new IntPtr(reader.ReadInt64());

            throw new SerializationException("Unknown primitive type: " + clrType.FullName);
        }

        public T Deserialize<T>(BufferReader reader)
        {
            // Reads one value with its null marker and type id, using typeof(T) only as the
            // expected type.
            return (T)deserialize(reader, null, false, false, typeof(T));
        }

        public T Deserialize<T>(DeserializationContext context)
        {
            return (T)deserialize(context, null, false, false, typeof (T));
        }

        public List<T> DeserializeList<T>(BufferReader reader)
        {
            // Expects an Int32 count and then that many values, each read with a new context,
            // matching SerializeList with a BufferWriter. A negative count makes the List
            // constructor throw.
            int length = reader.ReadInt32();

            List<T> result = new List<T>(length);

            for (; length > 0; length--)
                result.Add(Deserialize<T>(reader));

            return result;
        }

        public List<T> DeserializeList<T>(DeserializationContext context)
        {
            // Shares the caller's context across items, so dynamic type declarations made for one
            // item are reused by later ones.
            int length = context.Reader.ReadInt32();

            List<T> result = new List<T>(length);

            for (; length > 0; length--)
                result.Add(Deserialize<T>(context));

            return result;
        }

        public void SerializeList<T>(BufferWriter writer, IList<T> list)
        {
            // Writes the Int32 count, then each item with its own context and its own type id.
            writer.Write(list.Count);
            foreach (T item in list)
                Serialize(writer, item);
        }

        public void SerializeList<T>(SerializationContext context, IList<T> list)
        {
            context.Writer.Write(list.Count);
            foreach (T item in list)
                Serialize(context, item);
        }

        public byte[] GetStringCacheTableData()
        {
            // Uses a separate serializer whose contract holds only SerializationCacheTable, so the
            // table's ids and instances can be stored and later restored with
            // SetStringCacheTableData.
            var stringCacheSerializer = new BinarySerializer(typeof (SerializationCacheTable));
            return stringCacheSerializer.GetSerializedData(SerializationCacheTable);
        }

        public void SetStringCacheTableData(byte[] data)
        {
            var stringCacheSerializer = new BinarySerializer(typeof (SerializationCacheTable));
            // Replaces the current table entirely; ids handed out by the previous table are no
            // longer known.
            _serializationCacheTable = stringCacheSerializer.Deserialize<SerializationCacheTable>(data);
        }
    }
}
