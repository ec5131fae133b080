/*
 * Renumbers the file ids and sequence-point ids of several coverage report structures in place, so
 * that the structures no longer share ids once they are combined. Structures are handled in array
 * order. Two running offsets are kept: one for file UniqueIds, and one shared by sequence-point
 * Ids and method SequencePointUniqueIds.
 */
using System;
using System.Linq;
using nCrunch.Common.Containers;


namespace nCrunch.Compiler
{
    public class CoverageReportSet
    {
        private readonly CoverageReportStructure[] _coverageReportStructures;

        public CoverageReportStructure[] CoverageReportStructures => _coverageReportStructures;

        public CoverageReportSet(CoverageReportStructure[] coverageReportStructures)
        {
            _coverageReportStructures = coverageReportStructures;

            int totalLineNumberMaximum = 0;
            uint totalFileIdMaximum = 0;

            foreach (var set in this.CoverageReportStructures)
            {
                var sequencePoints = set.Types.SelectMany(t => t.Methods.SelectMany(m => m.SequencePoints));
                // The next file offset is this structure's highest original file id plus the
                // current offset, or the current offset plus one when it has no files. For
                // example, offset 0 with files 1..3 gives 3, so the next structure's file 1
                // becomes 4.
                uint fileIdMaximum = set.Files.Any() ? (set.Files.Max(f => f.Value.UniqueId) + totalFileIdMaximum) : (totalFileIdMaximum + 1);

                foreach (var file in set.Files)
                {
                    uint currentFileId = file.Value.UniqueId;
                    file.Value.UniqueId += totalFileIdMaximum;

                    // The flag stops a point from being shifted twice: with offset 3 and files 1
                    // and 4, file 1's points become 4 and would otherwise match again when file 4
                    // is handled.
                    foreach (var sp in sequencePoints.Where(s => !s.FileIdHasBeenOffset && s.FileUniqueId == currentFileId))
                    {
                        sp.FileUniqueId = file.Value.UniqueId;
                        sp.FileIdHasBeenOffset = true;
                    }

                    foreach (var m in set.Types.SelectMany(t => t.Methods).Where(m => !m.FileIdHasBeenOffset && m.FirstFileUniqueId == currentFileId))
                    {
                        m.FirstFileUniqueId = file.Value.UniqueId;
                        m.FileIdHasBeenOffset = true;
                    }
                }

                totalFileIdMaximum = fileIdMaximum;

                int lineNumberMaximum = set.Types.SelectMany(t => t.Methods.SelectMany(m => m.SequencePoints.Select(s => s.Id))).Max(1) + totalLineNumberMaximum;
                // The next sequence offset must clear both the shifted sequence-point Ids and the
                // shifted method unique ids, because both are moved by the same offset.
                int spUniqueIdMaximum = Math.Max(set.Types.SelectMany(t => t.Methods.Select(m => m.SequencePointUniqueId)).Max(1) + totalLineNumberMaximum, lineNumberMaximum);

                foreach (var sp in set.Types.SelectMany(t => t.Methods.SelectMany(m => m.SequencePoints.Select(s => s))))
                {
                    sp.Id += totalLineNumberMaximum;
                }
                foreach (var p in set.Types.SelectMany(t => t.Methods))
                {
                    p.SequencePointUniqueId += totalLineNumberMaximum;
                }

                totalLineNumberMaximum = spUniqueIdMaximum;
            }
        }
    }
}
