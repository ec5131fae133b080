/*
 * Fixed PDB stream index constants, numbered from zero to six, which fit the ushort streamIndex
 * that IDataStreamWriter.WriteNewDataToStream takes.
 */
namespace nCrunch.Compiler.OldStaticManipulation.Symbols
{
    public static class StreamIndexes
    {
        public const ushort UnknownStream_BCA31 = 0;
        public const ushort NameIndexStream = 1;
        public const ushort UnknownStream_BCA31FF = 2;
        public const ushort DBIStream = 3;
        public const ushort HeaderInfoStream = 4;
        public const ushort NamesStream = 5;
        public const ushort HeaderBlockStream = 6;
    }
}
