/*
 * Resolves ManifestResource rows. When dumping, it labels each row and the resource bytes the row
 * points to. Rows store only an offset, so each resource's size is derived from the next row's
 * offset, and the last resource's size from the CLI header's resources size.
 */
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Utility;

namespace nCrunch.Compiler.Cil.Tables
{
    public class CilManifestResourceTable : CilTable<CilManifestResource, CilModule>
    {
        public CilManifestResourceTable(CilModule module, CilTableInfo tableInfo)
            : base(module, tableInfo)
        {
        }

        protected override CilManifestResource ResolveRow(CilAddress rowAddress, uint tableRowIndex)
        {
            return new CilManifestResource(rowAddress, Module);
        }

        public void DumpAsText(CilTextDumpOperation dumpOperation)
        {
            // Holds the previous row, because a row's size is known only once the next row's
            // offset has been read. For example, offsets 0 and 100 with a ResourcesSize of 250
            // give sizes of 100 and 150. This relies on rows appearing in ascending offset order.
            CilManifestResource? previousManifestResource = null;

            foreach(var manifestResource in this)
            {
                if (previousManifestResource != null)
                    declareManifestResource(dumpOperation, previousManifestResource.Value, manifestResource.Offset - previousManifestResource.Value.Offset);

                previousManifestResource = manifestResource;
            }

            if (previousManifestResource != null)
                declareManifestResource(dumpOperation, previousManifestResource.Value, Module.Assembly.CliHeader.ResourcesSize - previousManifestResource.Value.Offset);
        }

        /// <summary>
        /// Labels the row's four columns in layout order, then declares size bytes starting at the
        /// resources section address plus the row's offset.
        /// </summary>
        private void declareManifestResource(CilTextDumpOperation dumpOperation, CilManifestResource manifestResource, uint size)
        {
            var rowDataCursor = dumpOperation.DeclareRecord(manifestResource.Address, TableInfo.SizePerRowInBytes, "Manifest Resource");

            rowDataCursor.DeclareDataRange(4, "Offset");
            rowDataCursor.DeclareDataRange(4, "Flags");
            rowDataCursor.DeclareDataRange(Module.StringHeapIndexSize, "Name '" + manifestResource.Name + "'");
            rowDataCursor.DeclareDataRange(Module.GetCodedIndexSize(CilCodedIndexType.Implementation), "Implementation");
            
            dumpOperation.DeclareDataRange(Module.Assembly.CliHeader.ResourcesAddress.TryConvertToCilAddress(Module.PeHeaders).Value + manifestResource.Offset, size, "Manifest Resource '" + manifestResource.Name + "'");
        }
    }
}
