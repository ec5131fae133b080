/*
 * Writes parsed exceptions to a binary stream and reads them back in the same layout: an exception
 * count, then for each exception a stack-entry count, then each entry's fields. Test identities
 * are not stored as such; writing replaces each TestId with a small integer taken from a
 * caller-supplied map, and reading turns that integer back into a test name through a
 * ParsedExceptionTestSource. A stream written with a map can only be read with a source that
 * resolves the same integers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using nCrunch.Common;
using nCrunch.TestExecution;

namespace nCrunch.Client.Model.Persistence
{
    internal class ParsedExceptionPersister
    {
        public void WriteParsedExceptions(BinaryWriter bw, IList<ParsedException> exceptions, IDictionary<TestId, int> testIdToNumericalIndexMap)
        {
            bw.Write(exceptions.Count);

            foreach (var ex in exceptions)
            {
                WriteExceptionStackEntries(bw, ex.StackEntries, testIdToNumericalIndexMap);
            }
        }

        public void WriteExceptionStackEntries(BinaryWriter bw, IList<ExceptionStackEntry> stackEntries, IDictionary<TestId, int> testIdToNumericalIndexMap)
        {
            bw.Write(stackEntries.Count);

            foreach (var s in stackEntries)
            {
                writeStackEntry(bw, s, testIdToNumericalIndexMap);
            }
        }

        private void writeStackEntry(BinaryWriter bw, ExceptionStackEntry stackEntry,
            IDictionary<TestId, int> testIdToNumericalIndexMap)
        {
            // The field order here must match the reads in readStackEntry exactly, because the
            // stream has no field markers.
            bw.Write(stackEntry.Message);
            bw.Write(stackEntry.LineNumber);
            bw.Write(stackEntry.Level);
            bw.Write(stackEntry.AvailableLevel);
            // A null path is stored as an empty string, since BinaryWriter cannot write null
            // strings; reading maps the empty string back to null.
            bw.Write(stackEntry.CodeMemberFilePath ?? string.Empty);
            bw.Write(stackEntry.ClassMemberName);

            // Without a map every entry records index 0.
            int numericalTestIndex = 0;
            if (testIdToNumericalIndexMap != null)
            {
                // An unseen TestId gets the next free index, equal to the map's current size: with
                // three ids already mapped, a new one becomes 3 and is added so later entries
                // reuse it.
                if (!testIdToNumericalIndexMap.TryGetValue(stackEntry.TestId, out numericalTestIndex))
                {
                    numericalTestIndex = testIdToNumericalIndexMap.Count;
                    testIdToNumericalIndexMap.Add(stackEntry.TestId, numericalTestIndex);
                }
                else
                {
                    numericalTestIndex = testIdToNumericalIndexMap[stackEntry.TestId];
                }
            }

            bw.Write(numericalTestIndex);
        }

        public ParsedException[] ReadParsedExceptions(BinaryReader br, ParsedExceptionTestSource testSource)
        {
            // The count prefix drives the loop; zero or a negative value yields an empty array.
            int remaining = br.ReadInt32();

            var exceptions = new List<ParsedException>();
            while (remaining > 0)
            {
                exceptions.Add(new ParsedException(ReadExceptionStackEntries(br, testSource).ToArray()));
                remaining--;
            }

            return exceptions.ToArray();
        }

        public IList<ExceptionStackEntry> ReadExceptionStackEntries(BinaryReader br, ParsedExceptionTestSource testSource)
        {
            int remaining = br.ReadInt32();

            var entries = new List<ExceptionStackEntry>();
            while (remaining > 0)
            {
                entries.Add(readStackEntry(br, testSource));
                remaining--;
            }

            return entries;
        }

        public ExceptionStackEntry readStackEntry(BinaryReader br, ParsedExceptionTestSource testSource)
        {
            var message = br.ReadString();
            var lineNumber = br.ReadInt32();
            var level = br.ReadInt32();
            var availableLevel = br.ReadInt32();
            var codeMemberFilePath = br.ReadString();
            var classMemberName = br.ReadString();
            var testNumericalIndex = br.ReadInt32();

            // The empty-string path written for null is turned back into null here.
            return new ExceptionStackEntry(message, codeMemberFilePath == string.Empty ? null : codeMemberFilePath, classMemberName, lineNumber, level, availableLevel, testSource.GetTestId(testNumericalIndex));
        }
    }
}
