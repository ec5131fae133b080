/*
 * Loads a CIL assembly and records the file's size and last write time at load, so a later check
 * can tell whether the file on disk has changed since. Entries flagged as instrumentation targets
 * skip that check and always count as current.
 */
using nCrunch.Common.IO;

namespace nCrunch.Compiler.Cil
{
    public class CachedCilAssembly
    {
        public readonly long FileSize;
        public readonly FilePath FilePath;
        public readonly long LastWriteTime;
        public readonly bool IsInstrumented;
        public readonly CilAssembly Assembly;

        public CachedCilAssembly(FilePath assemblyFilePath, CilContext context, bool isInstrumentationTarget)
        {
            // The stamp is read before the load, so a write that lands during loading leaves a
            // mismatch and the next check reports the entry stale.
            var attributes = new DiskPathAttributeData(assemblyFilePath);
            Assembly = CilAssembly.Load(assemblyFilePath, context);
            FilePath = assemblyFilePath;
            LastWriteTime = attributes.LastWriteTime;
            FileSize = attributes.Size;
            IsInstrumented = isInstrumentationTarget;
        }

        public bool CheckCacheIsStillValid()
        {
            if (IsInstrumented)
                return true;

            var attributes = new DiskPathAttributeData(FilePath);

            if (!attributes.FileExists)
                return false;

            if (attributes.Size != FileSize)
                return false;

            if (attributes.LastWriteTime != LastWriteTime)
                return false;

            return true;
        }
    }
}
