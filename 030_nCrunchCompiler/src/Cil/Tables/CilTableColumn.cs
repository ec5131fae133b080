/*
 * Column kinds for metadata table rows. Each kind reports its byte width under a given table
 * structure and the widest it can be, and it copies one cell between two addresses whose widths
 * may differ. Static columns have one fixed width and copy at that width, ignoring the sizes
 * passed in.
 */
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public abstract class CilTableColumn
    {
        public abstract uint GetSize(CilTableStructure tableStructure);
        public abstract uint GetMaxSize();
        public abstract void CopyData(CilAddress sourceAddress, uint sourceSize, CilAddress targetAddress, uint targetSize);
    }

    public abstract class CilStaticColumn : CilTableColumn
    {
        private uint _size;

        /// <summary>
        /// The width given here is returned both as the structure-dependent size and as the
        /// maximum.
        /// </summary>
        public CilStaticColumn(uint size)
        {
            _size = size;
        }

        public override uint GetSize(CilTableStructure tableStructure)
        {
            return _size;
        }

        public override uint GetMaxSize()
        {
            return _size;
        }
    }

    public class CilShortColumn : CilStaticColumn
    {
        public CilShortColumn()
            : base(2)
        {
        }

        public override void CopyData(CilAddress sourceAddress, uint sourceSize, CilAddress targetAddress, uint targetSize)
        {
            targetAddress.WriteUInt16(sourceAddress.ReadUInt16());
        }
    }

    public class CilIntColumn : CilStaticColumn
    {
        public CilIntColumn()
            : base(4)
        {
        }

        public override void CopyData(CilAddress sourceAddress, uint sourceSize, CilAddress targetAddress, uint targetSize)
        {
            targetAddress.WriteUInt32(sourceAddress.ReadUInt32());
        }
    }
}
