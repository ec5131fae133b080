/*
 * Wraps an update of a ClientSettingsBlock as a disposable scope that gathers project file paths
 * and hands itself back to the block when disposed.
 */
using System;
using System.Collections.Generic;
using nCrunch.Common.IO;

namespace nCrunch.Client.Settings
{
    public class BulkSettingsUpdate : IDisposable
    {
        private readonly ClientSettingsBlock _settingsBlock;
        
        /// <summary>
        /// Being a set, adding the same path twice keeps one entry.
        /// </summary>
        public HashSet<FilePath> ProjectFilesInNeedOfReload = new HashSet<FilePath>();

        public BulkSettingsUpdate(ClientSettingsBlock settingsBlock)
        {
            _settingsBlock = settingsBlock;
        }

        public void Dispose()
        {
            // Leaving a using block ends the update, passing this instance and its collected paths
            // to the block.
            _settingsBlock.EndUpdate(this);
        }
    }
}
