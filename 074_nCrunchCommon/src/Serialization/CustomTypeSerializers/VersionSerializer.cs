/*
 * Writes a Version as four Int32 parts and rebuilds it with the constructor that fits how many
 * parts are set, since unset parts of a Version are -1.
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
            var major = context.Reader.ReadInt32();
            var minor = context.Reader.ReadInt32();
            var build = context.Reader.ReadInt32();
            var revision = context.Reader.ReadInt32();

            // E.g. "1.2" is written as 1, 2, -1, -1, so build is negative and the two-part
            // constructor is used; "1.2.3" has only revision at -1 and gets three parts.
            if (build < 0)
                return new Version(major, minor);
            if (revision < 0)
                return new Version(major, minor, build);

            return new Version(major, minor, build, revision);
        }

        public void Serialize(SerializationContext context, SerializationContractType type, object value, bool cacheCollectionContents)
        {
            var version = (Version)value;
            context.Writer.Write( version.Major );
            context.Writer.Write( version.Minor );
            context.Writer.Write( version.Build );
            context.Writer.Write( version.Revision );
        }
        public Type[] IdentifyApplicableTypesFromField(Type fieldType)
        {
            return new Type[0];
        }
    }
}
