/*
 * Builds, from a CIL assembly's sequence-point data, a serializable tree of types, methods and
 * sequence points, plus a table of source files, and sums coverage counts up that tree.
 * FromAssembly first calls collectAllFiles, which gives each distinct document path a small id. It
 * then walks every type and each method with a body, turning each instruction whose sequence point
 * is relevant and in a known file into a report point with an assembly-wide id. Covered flags
 * start false, and the count properties read them on demand, so the counts reflect whatever flags
 * are set when they are asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using nCrunch.Common;
using nCrunch.Common.IO;
using nCrunch.Compiler.Cil;

namespace nCrunch.Compiler
{
    [Serializable]
    public class CoverageReportStructure
    {
        [Serializable]
        public class CoverageReportFile
        {
            public string File { get; set; }
            public uint UniqueId { get; set; }
            public ulong PdbDocumentId { get; set; }
            /// <summary>
            /// This is an absolute path from getMappedToPath: the workspace mapping target when one
            /// exists, otherwise the document path itself.
            /// </summary>
            public string MappedToPath { get; set; }

            /// <summary>
            /// The output looks like "2, 11 =&gt; b.cs": the unique file id, then the PDB document
            /// id, then the path.
            /// </summary>
            public override string ToString()
            {
                return String.Format("{0}, {1} => {2}", UniqueId, PdbDocumentId, File);
            }
        }

        [Serializable]
        public class CoverageReportSequencePoint
        {
            public uint LineNumber { get; set; }
            public uint LineEndNumber { get; set; }
            public uint StartColumn { get; set; }
            public uint EndColumn { get; set; }
            public uint FileUniqueId { get; set; }
            /// <summary>
            /// Assembly-wide id from FromAssembly's shared counter, which starts at 1. Ordinal
            /// counts only this method's recorded points, starting from 0.
            /// </summary>
            public int Id { get; set; }
            public int Ordinal { get; set; }
            /// <summary>
            /// IL offset measured from the method body's first instruction, not from the start of
            /// the module.
            /// </summary>
            public uint Offset { get; set; }
            /// <summary>
            /// FromAssembly never sets this flag, so every point starts uncovered.
            /// </summary>
            public bool Covered { get; set; }
            public ulong PdbDocumentId { get; set; }
            public bool FileIdHasBeenOffset { get; set; }
        }

        [Serializable]
        public class CoverageReportMethod
        {
            public CoverageReportMethod()
            {
                SequencePoints = new List<CoverageReportSequencePoint>();
            }

            public string Name { get; set; }
            public List<CoverageReportSequencePoint> SequencePoints { get; set; }
            public string MetadataToken { get; set; }
            /// <summary>
            /// These three values are copied from the first recorded point. A method with no points
            /// gets a fresh counter value, ordinal 0 and offset 0 instead.
            /// </summary>
            public int SequencePointUniqueId { get; set; }
            public int SequencePointOrdinal { get; set; }
            public uint SequencePointOffset { get; set; }

            /// <summary>
            /// True when the list has a non-null first element. For lists built by FromAssembly
            /// this means the list is non-empty.
            /// </summary>
            public bool HasSequencePoint
            {
                get { return SequencePoints.FirstOrDefault() != null; }
            }

            public bool IsConstructor { get; set; }
            public bool IsStatic { get; set; }
            public bool IsSetter { get; set; }
            public bool IsGetter { get; set; }

            public bool HasCoveredSequencePoints
            {
                get
                {
                    return SequencePoints.Any(s => s.Covered);
                }
            }

            public int SequencePointCount
            {
                get { return SequencePoints.Count; }
            }

            public int CoveredSequencePointCount
            {
                get
                {
                    return SequencePoints.Count(s => s.Covered);
                }
            }

            /// <summary>
            /// Id of the file of the first instruction whose document is known, even when that
            /// instruction's point is irrelevant and not recorded. 0 means no known file, and
            /// FromAssembly drops such methods.
            /// </summary>
            public uint FirstFileUniqueId { get; set; }

            public bool FileIdHasBeenOffset { get; set; }
        }

        [Serializable]
        public class CoverageReportType
        {
            public CoverageReportType()
            {
                Methods = new List<CoverageReportMethod>();
            }

            public string Name { get; set; }
            public List<CoverageReportMethod> Methods { get; set; }

            /// <summary>
            /// A type counts as covered when any of its methods has at least one covered point.
            /// </summary>
            public bool HasCoveredMethods
            {
                get
                {
                    return Methods.Any( s => s.HasCoveredSequencePoints );
                }
            }

            public int SequencePointCount
            {
                get
                {
                    return Methods.Sum( m => m.SequencePointCount );
                }
            }

            public int CoveredSequencePointCount
            {
                get
                {
                    return Methods.Sum( m => m.CoveredSequencePointCount );
                }
            }

            public int CoveredMethodCount
            {
                get
                {
                    return Methods.Count( m => m.HasCoveredSequencePoints );
                }
            }

            public int MethodCount
            {
                get { return Methods.Count; }
            }
        }

        /// <summary>
        /// The constructor is private, so instances come only from FromAssembly or from
        /// deserialization. Types starts as an empty list.
        /// </summary>
        private CoverageReportStructure()
        {
            Types = new List<CoverageReportType>();
        }

        public int SequencePointCount
        {
            get { return Types.Sum(m => m.SequencePointCount); }
        }

        public int CoveredSequencePointCount
        {
            get { return Types.Sum(m => m.CoveredSequencePointCount); }
        }

        public int NumberOfTypes
        {
            get { return Types.Count; }
        }

        public int CoveredNumberOfTypes
        {
            get { return Types.Count(t => t.HasCoveredMethods); }
        }

        public int CoveredMethodCount
        {
            // This gives the same total as summing each type's CoveredMethodCount.
            get { return Types.Sum(t => t.Methods.Count(m => m.HasCoveredSequencePoints)); }
        }

        public int MethodCount
        {
            get { return Types.Sum(t => t.Methods.Count); }
        }

        public string Name { get; set; }
        public FilePath ModulePath { get; set; }
        public List<CoverageReportType> Types { get; set; }
        public Dictionary<ulong, CoverageReportFile> Files { get; set; }
        public string Hash { get; set; }

        /// <summary>
        /// Returns null when the module has no sequence point handler, because neither files nor
        /// points can be read then. A non-null output directory points ModulePath at a file of the
        /// same name in that directory, while Time still comes from the original file.
        /// </summary>
        public static CoverageReportStructure FromAssembly(CilAssembly assembly, Dictionary<FilePath, FilePath> codeFilePathsByWorkspaceFilePath, DirectoryPath instrumentationParametersForegroundOutDir)
        {
            if (assembly.Module.SequencePointHandler == null)
                return null;

            var modulePath = instrumentationParametersForegroundOutDir == null ? assembly.Module.Assembly.FilePath : instrumentationParametersForegroundOutDir.GetFile(assembly.Module.Assembly.FilePath.GetFileName(), false);

            var ret = new CoverageReportStructure
            {
                Name = assembly.Module.Assembly.Name.Name.ToString(),
                ModulePath = modulePath,
                Hash = assembly.SHA1Hash,
                Files = collectAllFiles(assembly, codeFilePathsByWorkspaceFilePath),
                Time = assembly.Module.Assembly.FilePath.GetCreationTime(),
            };
            // Ids start at 1 and one counter is shared by all types and methods. For example, a
            // method recording three points takes 1, 2 and 3, and its SequencePointUniqueId is 1.
            // A next method with no points takes 4 for itself.
            const int firstMethodSeqPointIndex = 1;
            var globalMethodId = firstMethodSeqPointIndex;
            foreach (var type in assembly.Types)
            {
                var retType = new CoverageReportType
                {
                    Name = type.FullName,
                };
                // The type is added before its methods are examined, so a type with no kept
                // methods still appears and counts in NumberOfTypes.
                ret.Types.Add(retType);
                foreach (var method in type.Methods)
                {
                    // A method without a body has no instructions to map, so it is skipped without
                    // consuming an id.
                    if (!method.HasBody)
                        continue;
                    var retMethod = new CoverageReportMethod
                    {
                        Name = method.ToString(),
                        MetadataToken = method.MetadataToken.Token.ToString(),
                        IsConstructor = method.IsConstructor,
                        IsStatic = method.IsStatic,
                        IsSetter = method.IsSetter,
                        IsGetter = method.IsGetter,
                    };

                    var methodBaseAddress = method.Body.FirstInstructionAddress.Offset;
                    // When this is null the method records no points. It can still be kept only if
                    // firstFileId somehow becomes non-zero, which cannot happen in that case.
                    var sequencePointIndex = method.IndexSequencePoints(null);
                    uint firstFileId = 0;
                    if (sequencePointIndex != null)
                    {
                        var seqPointOrdinal = 0;
                        foreach (var instruction in method.Body)
                        {
                            // Offsets are made relative to the first instruction, so the
                            // per-method index lookup and the stored Offset share that base.
                            var offset = instruction.Address.Offset - methodBaseAddress;
                            var sequencePoint = sequencePointIndex.GetSequencePoint(offset);
                            // Documents dropped by collectAllFiles, or absent from it, give 0.
                            // That value is never a real id because real ids start at 1.
                            var fileId = ret.Files.ContainsKey(sequencePoint.DocumentId) ? ret.Files[sequencePoint.DocumentId].UniqueId : 0;
                            if (fileId > 0 && firstFileId == 0)
                                firstFileId = fileId;
                            // firstFileId is captured before this filter, so an irrelevant point
                            // can still decide the method's file.
                            if (fileId <= 0 || sequencePoint.IsIrrelevant)
                                continue;
                            // One report point is added per qualifying instruction. Both the
                            // shared counter and this method's ordinal advance only here.
                            retMethod.SequencePoints.Add(new CoverageReportSequencePoint
                            {
                                LineNumber = sequencePoint.StartLine,
                                LineEndNumber = sequencePoint.EndLine,
                                StartColumn = sequencePoint.StartColumn,
                                EndColumn = sequencePoint.EndColumn,
                                FileUniqueId = fileId,
                                PdbDocumentId = sequencePoint.DocumentId,
                                Id = globalMethodId++,
                                Ordinal = seqPointOrdinal++,
                                Offset = offset
                            });
                        }
                    }
                    var firstSeqPoint = retMethod.SequencePoints.FirstOrDefault();
                    retMethod.SequencePointUniqueId = firstSeqPoint == null ? globalMethodId++ : firstSeqPoint.Id;
                    retMethod.SequencePointOrdinal = firstSeqPoint?.Ordinal ?? 0;
                    retMethod.SequencePointOffset = firstSeqPoint?.Offset ?? 0;

                    retMethod.FirstFileUniqueId = firstFileId;
                    // Methods that touch no known file are left out but keep any id they consumed,
                    // so SequencePointUniqueId values can have gaps.
                    if (firstFileId > 0)
                        retType.Methods.Add(retMethod);
                }
            }
            return ret;
        }

        public DateTime Time { get; set; }

        private static Dictionary<ulong, CoverageReportFile> collectAllFiles(CilAssembly assembly, Dictionary<FilePath, FilePath> codeFilePathsByWorkspaceFilePath)
        {
            // Documents whose path is empty or null are dropped here, so their ids never resolve
            // to a file.
            var files = assembly.Module.SequencePointHandler.GetAllDocuments().Where(f => !f.Value.IsEmptyOrNull()).Select(
                f => new CoverageReportFile
                {
                    PdbDocumentId = f.Key,
                    File = f.Value,
                    MappedToPath = getMappedToPath(codeFilePathsByWorkspaceFilePath, f.Value),
                }).ToList();

            // Grouping by path gives documents that share a path one UniqueId, numbered from 1 in
            // order of first appearance. For example, {10: a.cs, 11: b.cs, 12: a.cs} gives
            // documents 10 and 12 id 1 and document 11 id 2.
            uint realFileId = 1;
            foreach (var groupedFile in files.GroupBy( f => f.File))
            {
                foreach (var f in groupedFile)
                {
                    f.UniqueId = realFileId;
                }
                realFileId++;
            }
            // Keying by PDB document id lets FromAssembly look up each sequence point's DocumentId
            // directly. ToDictionary throws if a document id repeats.
            return files.ToDictionary(key => key.PdbDocumentId, @file => @file);
        }

        private static string getMappedToPath(Dictionary<FilePath, FilePath> codeFilePathsByWorkspaceFilePath, String absoluteOrRelativePath)
        {
            var filePath = FilePath.FromAbsoluteOrRelativePath(absoluteOrRelativePath, null);

            // A null map, a missing key or a null mapped value all fall back to the parsed
            // document path's absolute form.
            if ( codeFilePathsByWorkspaceFilePath == null || !codeFilePathsByWorkspaceFilePath.ContainsKey(filePath ) )
                return filePath.AbsolutePath;

            return codeFilePathsByWorkspaceFilePath[filePath]?.AbsolutePath ?? filePath.AbsolutePath;
        }

        /// <summary>
        /// The array is handed straight to a CoverageReportSet, so any combining happens in that
        /// type.
        /// </summary>
        public static CoverageReportSet CombineModulesFromCollection(CoverageReportStructure[] coverageReportStructures)
        {
            return new CoverageReportSet(coverageReportStructures);
        }
    }
}
