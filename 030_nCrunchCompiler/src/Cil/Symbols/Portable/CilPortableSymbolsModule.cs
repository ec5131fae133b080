/*
 * Wraps a parsed portable PDB metadata root and creates typed readers for its Document,
 * MethodDebugInformation, CustomDebugInformation, LocalScope and LocalVariable tables, using the
 * table info supplied by the base heap container. It keeps the parent module that these symbols
 * belong to. It also finds the GUID heap offset of the hoisted-local-scopes custom debug kind on
 * first use and caches the result. That offset decides whether manipulators handle hoisted scopes
 * at all.
 */
using nCrunch.Compiler.Cil.Symbols.Portable.Tables;
using nCrunch.Compiler.Cil.Tables;
using nCrunch.Compiler.Cil.Utility;
using nCrunch.Compiler.Cil.FileStructure;

namespace nCrunch.Compiler.Cil.Symbols.Portable;

public class CilPortableSymbolsModule : CilHeapContainer
{
    /// <summary>
    /// A separate flag is needed because null is a valid cached result, meaning the GUID was not
    /// found. Without the flag the heap would be searched again on every read.
    /// </summary>
    private bool _hoistedLocalScopesGuidHeapOffsetSearchCompleted;
    private uint? _hoistedLocalScopesGuidHeapOffset;

    public readonly CilDocumentTable DocumentTable;
    public readonly CilMethodDebugInformationTable MethodDebugInformationTable;
    public readonly CilCustomDebugInformationTable CustomDebugInformationTable;
    public readonly CilLocalScopeTable LocalScopeTable;
    public readonly CilLocalVariableTable LocalVariableTable;

    public CilPortableSymbolsModule(CilMetadataRoot metadataRoot, CilModule parentModule)
        : base(metadataRoot, parentModule)
    {
        ParentModule = parentModule;
        DocumentTable = new CilDocumentTable(this, TableInfo[(int)CilTableId.Document]);
        MethodDebugInformationTable = new CilMethodDebugInformationTable(this, TableInfo[(int)CilTableId.MethodDebugInformation]);
        CustomDebugInformationTable = new CilCustomDebugInformationTable(this, TableInfo[(int)CilTableId.CustomDebugInformation]);
        LocalScopeTable = new CilLocalScopeTable(this, TableInfo[(int)CilTableId.LocalScope]);
        LocalVariableTable = new CilLocalVariableTable(this, TableInfo[(int)CilTableId.LocalVariable]);
    }

    public CilModule ParentModule { get; private set; }

    public override void DumpAsText(CilTextDumpOperation dumpOperation)
    {
        base.DumpAsText(dumpOperation);
        // The text dump adds each custom debug information row after the base container's output.
        CustomDebugInformationTable.DumpAsText(dumpOperation);
    }

    public uint? HoistedLocalScopesGuidHeapOffset
    {
        get
        {
            if (!_hoistedLocalScopesGuidHeapOffsetSearchCompleted)
            {
                _hoistedLocalScopesGuidHeapOffset = findStateMachineHoistedLocalScopesGuidHeapOffset();
                _hoistedLocalScopesGuidHeapOffsetSearchCompleted = true;
            }
            return _hoistedLocalScopesGuidHeapOffset;
        }
    }

    private uint? findStateMachineHoistedLocalScopesGuidHeapOffset()
    {
        // Scans the GUID heap in 16-byte steps and compares each entry with the
        // hoisted-local-scopes kind.
        CilAddress currentGuidAddress = MetadataRoot.GuidHeapAddress;
        CilAddress endGuidAddress = currentGuidAddress + MetadataRoot.GuidHeapSize;

        while (currentGuidAddress.Offset < endGuidAddress.Offset)
        {
            var potentialMatch = new CilGuid(currentGuidAddress);
            CilGuid compareTo = CilPortableCustomDebugInfoTypes.StateMachineHoistedLocalScopes;
            if (potentialMatch.Equals(compareTo))
            {
                // Returns the byte offset from the heap start. Example: a match in the third GUID
                // gives 32.
                return currentGuidAddress.Offset - MetadataRoot.GuidHeapAddress.Offset;
            }

            currentGuidAddress.Advance(16);
        }

        return null;
    }
}
