/*
 * Dedupes objects within a serialized stream by giving each distinct instance a numeric id. The
 * first time an instance is written, the new-instance marker, its new id and its full body go out;
 * later writes send only its 3-byte id. Reading mirrors this, storing each new instance by id so
 * that repeats resolve to the same object.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Serialization
{
    /// <summary>
    /// This class contains an instance cache designed to be used by the binary
    /// serializer.
    /// </summary>
    internal class SerializationCacheTable
    {
        /// <summary>
        /// Ids must stay below this value, because it is reserved as the new-instance marker and
        /// only 24 bits of an id are written.
        /// </summary>
        private const int _newIdMarker = 0xffffff;

        private uint _nextId;
        /// <summary>
        /// Keyed through the instances' Equals and GetHashCode, so two equal strings share one id.
        /// </summary>
        private readonly Dictionary<object, uint> _idsByInstance = new ();
        private readonly Dictionary<uint, object> _instancesById = new ();

        public SerializationCacheTable(uint firstId)
        {
            _nextId = firstId;
        }

        public void WriteCachedInstance(SerializationContext context, object instance, Type knownInstanceType)
        {
            if (_idsByInstance.TryGetValue(instance, out var id))
            {
                writeUInt24(context.Writer, id);
                return;
            }

            id = _nextId;
            _nextId++;

            writeUInt24(context.Writer, _newIdMarker);
            writeUInt24(context.Writer, id);

            // Recorded before the body is written, so nested references to this same instance emit
            // only its id.
            _idsByInstance[instance] = id;
            _instancesById[id] = instance;

            context.Serializer.WriteInstance(context, instance, knownInstanceType, cacheCollectionContents: true);
        }

        public object ReadCachedInstance(DeserializationContext context, Type knownInstanceType, Type expectedInstanceType)
        {
            var id = readUInt24(context.Reader);

            if (id == _newIdMarker)
            {
                id = readUInt24(context.Reader);
                // ReadInstanceUsingContract stores the new instance in _instancesById under this
                // id; only the reverse map is filled here.
                var newInstance = context.Serializer.ReadInstanceUsingContract(context, knownInstanceType, cacheCollectionContents: true, cacheTableId: (int)id, expectedInstanceType: expectedInstanceType);
                _idsByInstance[newInstance] = id;
                return newInstance;
            }

            return _instancesById[id];
        }

        public void AddInstanceToIndex(object instance, int cacheTableId)
        {
            _instancesById[(uint)cacheTableId] = instance;
        }
        
        private uint readUInt24(BufferReader reader)
        {
            return (uint)(reader.ReadByte() << 16 | reader.ReadByte() << 8 | reader.ReadByte());
        }

        private void writeUInt24(BufferWriter writer, uint value)
        {
            // Writes three bytes, most significant first: 0x012345 becomes 01 23 45, and any bits
            // above 24 are dropped.
            writer.Write((byte)(value >> 16));
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }
    }
}
