/*
 * Writes a Version as four 32-bit integers (major, minor, build and revision) and chooses the
 * constructor on read so the number of components is kept.
 */
using System;

namespace nCrunch.Common.Serialization.CustomTypeSerializers
{
    internal class VersionSerializer : ICustomTypeSerializer
    {
        public bool DoesApply(Type type)
        {
            return type == typeof(Version);
        }

        public object Deserialize(DeserializationContext context, SerializationContractType type, bool cacheCollectionContents)
        {
            int major = context.Reader.ReadInt32();
            int minor = context.Reader.ReadInt32();
            int build = context.Reader.ReadInt32();
            int revision = context.Reader.ReadInt32();

            // Version reports an unset component as -1. A stored 1.2 is written as 1, 2, -1, -1
            // and comes back through the two-argument constructor, while 1.2.3 has revision -1 and
            // uses the three-argument constructor.
            if (build < 0)
                return new Version(major, minor);

            if (revision < 0)
                return new Version(major, minor, build);

            return new Version(major, minor, build, revision);
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            Version version = (Version) value;
            context.Writer.Write(version.Major);
            context.Writer.Write(version.Minor);
            context.Writer.Write(version.Build);
            context.Writer.Write(version.Revision);
        }

        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}
