/*
 * Answers document and sequence point questions from a portable symbols module's document and
 * method debug information tables. Document rows are numbered from 1, so names are gathered by
 * walking rows 1 through the row count. Row 0 is taken to mean no document.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil.Manipulation;
using nCrunch.Compiler.Cil.Methods;

namespace nCrunch.Compiler.Cil.Symbols.Portable
{
    public class CilPortableSequencePointHandler : ICilSequencePointHandler
    {
        private readonly CilPortableSymbolsModule _module;

        public CilPortableSequencePointHandler(CilPortableSymbolsModule module)
        {
            _module = module;
        }

        public string[] GetAllDocumentNames()
        {
            // Array slot i - 1 holds document row i.
            var names = new string[_module.DocumentTable.TableInfo.NumberOfRows];
            for (uint i = 1; i <= _module.DocumentTable.TableInfo.NumberOfRows; i++)
                names[i - 1] = _module.DocumentTable.GetRowByIndex(i).Name.ToString();

            return names;
        }

        public Dictionary<ulong, string> GetAllDocuments()
        {
            var returnValue = new Dictionary<ulong, string>();
            for (uint i = 1; i <= _module.DocumentTable.TableInfo.NumberOfRows; i++)
                returnValue.Add(i, _module.DocumentTable.GetRowByIndex(i).Name.ToString());

            return returnValue;
        }

        public CilSequencePoint? GetFirstRelevantSequencePoint(CilMethodBody methodBody, uint methodTableRowIndex)
        {
            var methodDebugInformation = _module.MethodDebugInformationTable.GetRowByIndex(methodTableRowIndex);

            foreach (var sequencePoint in methodDebugInformation.SequencePoints)
            {
                if (sequencePoint.StartLine > 0 && !sequencePoint.IsHiddenSequencePoint)
                {
                    return new CilSequencePoint
                    {
                        DocumentId = sequencePoint.DocumentTableRowIndex,
                        StartLine = sequencePoint.StartLine,
                        EndLine = sequencePoint.StartLine + sequencePoint.Lines,
                        StartColumn = sequencePoint.StartColumn,
                        EndColumn = (uint)(sequencePoint.StartColumn + sequencePoint.Columns)
                    };
                }
            }

            return null;
        }

        public string ReadDocumentName(ulong documentIndex)
        {
            // Hidden points carry document row 0, which maps to no name.
            if (documentIndex == 0)
                return null;

            return _module.DocumentTable.GetRowByIndex((uint) documentIndex).Name.ToString();
        }
    }
}
