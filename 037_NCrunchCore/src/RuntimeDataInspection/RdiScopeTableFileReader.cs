/*
 * Reads RDI scope table entries from a scope table file's bytes and pairs each entry with a
 * 1-based scope id. The bytes are either passed in directly or loaded from a log directory by
 * component mapping id, and they are null when that file does not exist. AllTableEntries yields
 * entries lazily, so ReadIndexHead runs once per id only as the caller enumerates.
 */
using System.Collections.Generic;
using nCrunch.Common.IO;
using nCrunch.Compiler.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection;
using nCrunch.TestRuntime.DotNetCore.RuntimeDataInspection.Records;

namespace nCrunch.Core.RuntimeDataInspection
{
    public partial class RdiScopeTableFileReader
    {
        public struct BoundRdiScopeTableEntry
        {
            public readonly RdiScopeTableEntry TableEntry;
            public readonly uint ScopeTransientId;

            public BoundRdiScopeTableEntry(uint scopeTransientId, RdiScopeTableEntry tableEntry)
            {
                this.ScopeTransientId = scopeTransientId;
                this.TableEntry = tableEntry;
            }
        }

        private byte[] _scopeTableFileContent;

        private RdiComponentStructure _rdiStructure;

        public RdiScopeTableFileReader(byte[] scopeTableFileContent, RdiComponentStructure rdiStructure)
        {
            _rdiStructure = rdiStructure;
            _scopeTableFileContent = scopeTableFileContent;
        }

        public RdiScopeTableFileReader(DirectoryPath logDirectory, RdiComponentStructure rdiStructure)
        {
            _rdiStructure = rdiStructure;
            // The file name comes from the structure's ComponentMappingId, and the content is null
            // if that file is absent.
            _scopeTableFileContent = ReadScopeTableFileContent(logDirectory, _rdiStructure.ComponentMappingId);
        }

        public IEnumerable<BoundRdiScopeTableEntry> AllTableEntries
        {
            get
            {
                // Ids run from 1 up to StartingScopes.Count inclusive, so three starting scopes
                // give ids 1, 2 and 3, and no starting scopes yield nothing.
                for (var counter = (uint) 1; counter <= _rdiStructure.StartingScopes.Count; counter++)
                {
                    var tableEntry = ReadIndexHead(counter);
                    yield return new BoundRdiScopeTableEntry(counter, tableEntry);
                }
            }
        }

        public static byte[] ReadScopeTableFileContent(DirectoryPath logDirectory, int componentMappingId)
        {
            var scopeTableFile = logDirectory.GetFile(RdiSession.GetScopeTableFileName(componentMappingId));

            // An absent file gives null instead of an exception, so callers must check the result
            // before reading entries.
            if (!scopeTableFile.Exists())
            {
                return null;
            }

            return scopeTableFile.ReadContentAsBinary();
        }
    }
}
