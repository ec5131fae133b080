/*
 * Holds where a metadata table sits along with its row count and row width, from which
 * TableSizeInBytes is derived; for example, 3 rows of 6 bytes give 18.
 */
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.Utility.Extensions;

namespace nCrunch.Compiler.Cil.Tables
{
    public struct CilTableInfo
    {
        public bool TableExists;
        public CilAddress TableAddress;
        public uint NumberOfRows;
        public uint SizePerRowInBytes;

        public uint TableSizeInBytes { get { return NumberOfRows * SizePerRowInBytes; } }

        public override string ToString()
        {
            return "[" + TableExists.ToString() + " @ " + TableAddress.Offset + ", " + NumberOfRows + " rows]";
        }
    }
}
