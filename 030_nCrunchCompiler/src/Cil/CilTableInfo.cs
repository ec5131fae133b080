namespace nCrunch.Compiler.Cil
{
    using nCrunch.Compiler.Cil.Utility;
    
    /// <summary>
    /// Location and shape of one metadata table; a row's address is TableAddress plus index times
    /// SizePerRowInBytes.
    /// </summary>
    public struct CilTableInfo
    {
        /// <summary>
        /// True if this table exists in the assembly.
        /// </summary>
        public bool TableExists;

        /// <summary>
        /// Where the start of the table is in memory.
        /// </summary>
        public CilAddress TableAddress;

        /// <summary>
        /// The number of rows in the table.
        /// </summary>
        public uint NumberOfRows;

        /// <summary>
        /// How many bytes one row takes up in memory.
        /// </summary>
        public uint SizePerRowInBytes;
    }
}
