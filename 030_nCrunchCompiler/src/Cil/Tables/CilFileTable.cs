/*
 * Resolves File table rows and finds a row's 1-based index by file name.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilFileTable : CilTable<CilFile, CilModule>
    {
        public CilFileTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilFile ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilFile(rowAddress, Module);
        }

        /// <summary>
        /// Scans linearly and returns the index of the first row whose name equals fileName. Throws
        /// CilFormatException when no row matches, so callers never get 0.
        /// </summary>
        public uint GetFileTableIndexForFileName(CilNullTerminatedString fileName)
        {
            uint index = 1;
            foreach (var file in this)
            {
                if (file.Name == fileName)
                    return index;

                index++;
            }

            throw new CilFormatException("File not found: " + fileName);
        }
    }
}
