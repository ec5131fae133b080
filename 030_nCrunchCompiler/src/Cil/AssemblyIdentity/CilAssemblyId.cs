/*
 * Holds an assembly identity as a name, four version parts, a public key and a culture, and
 * reduces it to a 64-bit FNV hash. It is built either by parsing a full display name or from
 * separate values. The parsing constructor walks the name bytes with one moving position, so each
 * field is found relative to the end of the one before it. Hash feeds the fields into a caller's
 * FNV64, so an identity can be folded into a larger hash. GetHash does the same from a fixed seed.
 */
using nCrunch.Common;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.AssemblyIdentity
{
    public struct CilAssemblyId
    {
        /// <summary>
        /// Stands in for the public key when the full name ends after the culture part.
        /// </summary>
        private static readonly CilString _nullToken = new CilString("null");
        private static readonly CilString _neutralCulture = new CilString("neutral");
        private const byte _comma = (byte) ',';
        private const byte _equals = (byte) '=';
        private const byte _period = (byte) '.';


        public readonly CilString Name;
        public readonly ushort MajorVersion;
        public readonly ushort MinorVersion;
        public readonly ushort BuildNumber;
        public readonly ushort RevisionNumber;
        public readonly CilString PublicKey;
        public readonly CilString Culture;

        public CilAssemblyId(CilString assemblyFullName)
        {
            var searchStringPointer = 0U;

            var nextPartDelimiter = (uint)assemblyFullName.GetNextIndexOf(_comma, searchStringPointer);
            Name = assemblyFullName.Substring(0, nextPartDelimiter);

            searchStringPointer = (uint)assemblyFullName.GetNextIndexOf(_equals, nextPartDelimiter);
            // Each period search starts two bytes past the '=' or the previous period, so every
            // version part needs at least one digit.
            var versionNumberEnd = (uint)assemblyFullName.GetNextIndexOf(_period, searchStringPointer + 2);
            MajorVersion = (ushort) assemblyFullName.Substring(searchStringPointer + 1, versionNumberEnd - searchStringPointer - 1).ConvertToUInt();

            searchStringPointer = versionNumberEnd;
            versionNumberEnd = (uint)assemblyFullName.GetNextIndexOf(_period, searchStringPointer + 2);
            MinorVersion = (ushort) assemblyFullName.Substring(searchStringPointer + 1, versionNumberEnd - searchStringPointer - 1).ConvertToUInt();

            searchStringPointer = versionNumberEnd;
            versionNumberEnd = (uint)assemblyFullName.GetNextIndexOf(_period, searchStringPointer + 2);
            BuildNumber = (ushort) assemblyFullName.Substring(searchStringPointer + 1, versionNumberEnd - searchStringPointer - 1).ConvertToUInt();

            searchStringPointer = versionNumberEnd;
            versionNumberEnd = (uint)assemblyFullName.GetNextIndexOf(_comma, searchStringPointer + 2);
            RevisionNumber = (ushort) assemblyFullName.Substring(searchStringPointer + 1, versionNumberEnd - searchStringPointer - 1).ConvertToUInt();

            // Skips a fixed number of bytes past the comma that ends the revision before looking
            // for the culture's '='. If no comma follows, which shows up as uint.MaxValue, the
            // culture runs to the end of the string.
            searchStringPointer = (uint) assemblyFullName.GetNextIndexOf(_equals, versionNumberEnd + 9);
            var nextPropertyStart = (uint) assemblyFullName.GetNextIndexOf(_comma, searchStringPointer + 2);
            Culture = assemblyFullName.Substring(searchStringPointer + 1, (nextPropertyStart == uint.MaxValue ? assemblyFullName.LengthInBytes : nextPropertyStart) - searchStringPointer - 1);

            if (nextPropertyStart == uint.MaxValue)
            {
                PublicKey = _nullToken;
            }
            else
            {
                var keyStart = assemblyFullName.GetNextIndexOf(_equals, nextPropertyStart + 16);
                PublicKey = assemblyFullName.Substring((uint)(keyStart + 1), (uint)(assemblyFullName.LengthInBytes - keyStart - 1));
            }
        }

        public CilAssemblyId(CilString name, ushort majorVersion, ushort minorVersion, ushort buildNumber,
            ushort revisionNumber, CilString publicKey, CilString culture)
        {
            Name = name;
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            BuildNumber = buildNumber;
            RevisionNumber = revisionNumber;
            PublicKey = publicKey;
            // An empty culture is stored as 'neutral', the same text a parsed full name carries,
            // so the culture part hashes alike from both constructors.
            Culture = culture.LengthInBytes == 0 ? _neutralCulture : culture;
        }

        public ulong GetHash()
        {
            var hash = new FNV64(2166136261UL);

            Hash(ref hash);

            return hash.Value;
        }

        /// <summary>
        /// The order of fields here fixes the hash value; reordering or adding fields changes every
        /// id derived from it.
        /// </summary>
        public void Hash(ref FNV64 hash)
        {
            Name.Hash(ref hash);
            hash.AddToHash(MajorVersion);
            hash.AddToHash(MinorVersion);
            hash.AddToHash(BuildNumber);
            hash.AddToHash(RevisionNumber);
            PublicKey.Hash(ref hash);
            Culture.Hash(ref hash);
        }
    }
}
