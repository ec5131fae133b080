/*
 * Narrows a full list of name-table entries to the file names one module needs, and gives them
 * local indexes. The constructor keys every entry by Name, so duplicate names make ToDictionary
 * throw. MarkNamesAsRequired must run before GetNameIndex or RelevantEntries are used.
 */
using System.Collections.Generic;
using System.Linq;
using nCrunch.Compiler.OldStaticManipulation.Symbols;

namespace nCrunch.Compiler.StaticManipulation.Symbols.DataStreams
{
    internal class ModuleNameTable
    {
        private readonly IDictionary<string, PdbNameTableEntry> _allNameTableEntries;
        private readonly IDictionary<string, int> _relevantTableEntryLocalIndexesByName = new Dictionary<string, int>();

        public ModuleNameTable(IList<PdbNameTableEntry> allNameTableEntries)
        {
            _allNameTableEntries = allNameTableEntries.ToDictionary(e => e.Name);
            RelevantEntries = new List<PdbNameTableEntry>();
        }

        /// <summary>
        /// Throws KeyNotFoundException for a URL that was not marked as required.
        /// </summary>
        public int GetNameIndex(string url)
        {
            return _relevantTableEntryLocalIndexesByName[url];
        }

        public IList<PdbNameTableEntry> RelevantEntries { get; private set; } 

        public void MarkNamesAsRequired(IEnumerable<string> names, IDictionary<string, int> nameSequences)
        {
            // Throws KeyNotFoundException for a name that is absent from the full table. The
            // Sequence set below is written onto the shared entry objects.
            var targets = names.Select(n => _allNameTableEntries[n]).ToArray();

            foreach (var entry in targets)
            {
                int sequence;
                if (nameSequences.TryGetValue(entry.Name, out sequence))
                {
                    entry.Sequence = sequence;
                }
                else
                {
                    // Names with no sequence sort after all names that have one. OrderBy is
                    // stable, so names with equal sequences keep their input order.
                    entry.Sequence = int.MaxValue;
                }
            }

            var i = 0;
            foreach (var entry in targets.OrderBy(n => n.Sequence))
            {
                _relevantTableEntryLocalIndexesByName[entry.Name] = i;
                RelevantEntries.Add(entry);

                i++;
            }
        }
    }
}
