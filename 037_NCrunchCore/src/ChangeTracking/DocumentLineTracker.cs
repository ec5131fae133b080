/*
 * Keeps a chain of per-version line maps so a line index from an older document version can be
 * carried forward to a newer one. _mapsByVersion[i] maps version _oldestMappableVersion + i to the
 * next version. Versions below _oldestMappableVersion have been discarded and cannot be mapped.
 */
using System.Collections.Generic;
using nCrunch.Common.Logging;

namespace nCrunch.Core.ChangeTracking
{
    public class DocumentLineTracker
    {
        private readonly List<DocumentLineMap>          _mapsByVersion = new List<DocumentLineMap>();
        private          int                            _oldestMappableVersion = 0;

        /// <summary>
        /// With oldest 3 and two maps, this gives 5.
        /// </summary>
        public int HighestVersionNumber => _mapsByVersion.Count + _oldestMappableVersion;
        
        public int UpdateLineToSpecificVersion(int fromVersion, int toVersion, int lineIndex)
        {
            // Applies one map per version step. When fromVersion >= toVersion, the line is
            // returned unchanged.
            while (fromVersion < toVersion)
            {
                if (fromVersion - _oldestMappableVersion < 0)
                {
                    Logger.LogLine(LogVerbosity.Info, "Unable to map line {0} from version {1} to version {2}", lineIndex, fromVersion, toVersion);
                    // -1 signals that the starting version's map is gone.
                    return -1;
                }

                lineIndex = _mapsByVersion[fromVersion - _oldestMappableVersion].GetUpdatedLineForLine(lineIndex);
                fromVersion++;
            }

            return lineIndex;
        }

        public int GetLineCountForHighestVersion()
        {
            // Needs at least one map. The last map's ToSize is the current line count.
            return _mapsByVersion[_mapsByVersion.Count - 1].ToSize;
        }

        public void IntroduceNewMap(DocumentLineMap lineMap)
        {
            if (lineMap == null)
            {
                // Drops all history but still advances the version by one, like adding a map. For
                // example, oldest 2 with 3 maps (highest 5) becomes oldest 6 with none (highest
                // 6).
                _oldestMappableVersion += _mapsByVersion.Count + 1;
                _mapsByVersion.Clear();
            }
            else
                _mapsByVersion.Add(lineMap);
        }

        public int CleanupMaps(int oldestMapVersionToKeep)
        {
            var count = 0;
            // Removes one map per version below the target. Oldest 2 with target 5 removes 3 maps
            // and sets oldest to 5. A target at or below oldest removes nothing.
            for(var i = _oldestMappableVersion; i < oldestMapVersionToKeep; i++)
            {
                _mapsByVersion.RemoveAt(0);
                count++;
            }

            _oldestMappableVersion = System.Math.Max(oldestMapVersionToKeep, _oldestMappableVersion);

            return count;
        }

        public bool CanMapFromVersion(int version)
        {
            return version >= _oldestMappableVersion;
        }

        public void DumpVersioningInformation()
        {
            Logger.LogLine(LogVerbosity.Info, "Tracker info - OldestMappableVersion={0}, MapsByVersionCount={1}", _oldestMappableVersion, _mapsByVersion.Count);
        }

        public void RewriteMapsFromBase(DocumentLineMap baseMap)
        {
            // Rebuilds history as baseMap plus sized maps of baseMap.ToSize lines, keeping the
            // same highest version with oldest 0. For example, highest 4 gives baseMap plus 3 more
            // maps.
            var highestVersion = HighestVersionNumber;

            _mapsByVersion.Clear();
            _mapsByVersion.Add(baseMap);

            highestVersion--;
            while(highestVersion > 0)
            {
                _mapsByVersion.Add(new DocumentLineMap(baseMap.ToSize, baseMap.ToSize));
                highestVersion--;
            }

            _oldestMappableVersion = 0;
        }
    }
}
