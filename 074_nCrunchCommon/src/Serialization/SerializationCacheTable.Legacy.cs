/*
 * Gives repeated objects in a stream three-byte ids so that each one is written in full only once.
 * The writer sends a known object as a bare id, and a new one as a marker, a fresh id and the full
 * body. The reader stores objects under those ids and resolves later references from the same
 * table. New objects are indexed through BinarySerializer before their contents are read.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.Buffering;

namespace nCrunch.Common.Serialization
{
    internal class SerializationCacheTable
    {
        private readonly Dictionary<object, uint> _idsByInstance = new Dictionary<object, uint>();
        private readonly Dictionary<uint, object> _instancesById = new Dictionary<uint, object>();

        private uint _nextId;
        /// <summary>
        /// Largest value three bytes can hold; readUInt24's first value is compared with it to tell
        /// a new instance from a reference.
        /// </summary>
        private const int _newIdMarker = 16777215;

        public SerializationCacheTable(uint firstId)
        {
            _nextId = firstId;
        }

        public void WriteCachedInstance(SerializationContext context, object instance, Type knownInstanceType)
        {
            uint id;

            // Keys use the instances' Equals and GetHashCode, so objects that compare equal share
            // one id.
            if (_idsByInstance.TryGetValue(instance, out id))
            {
                writeUInt24(context.Writer, id);
                return;
            }

            id = _nextId;
            _nextId++;

            writeUInt24(context.Writer, _newIdMarker);
            writeUInt24(context.Writer, id);

            // Recorded before the body is written, so a nested reference to the same instance
            // inside it becomes a bare id.
            _idsByInstance[instance] = id;
            _instancesById[id] = instance;

            context.Serializer.WriteInstance(context, instance, knownInstanceType, true);
        }

        public object ReadCachedInstance(DeserializationContext context, Type knownInstanceType)
        {
            var id = readUInt24(context.Reader);

            if (id == _newIdMarker)
            {
                id = readUInt24(context.Reader);
                var instance = context.Serializer.ReadInstanceUsingContract(context, knownInstanceType, true, (int)id);
                _idsByInstance[instance] = id;

                return instance;
            }
                
            // An id not in the table throws KeyNotFoundException.
            return _instancesById[id];
        }

        public void AddInstanceToIndex(object instance, int cacheTableId)
        {
            _instancesById[(uint)cacheTableId] = instance;
        }

        /// <summary>
        /// Big-endian: bytes 01 02 03 give 0x010203, which is 66051.
        /// </summary>
        private uint readUInt24(BufferReader reader)
        {
            return (((uint)reader.ReadByte()) << 16) |
                   (((uint)reader.ReadByte()) << 8) |
                   (uint)reader.ReadByte();
        }

        private void writeUInt24(BufferWriter writer, uint value)
        {
            writer.Write((byte)(value >> 16));
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }
    }
}
