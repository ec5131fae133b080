/*
 * Holds a file open for writing with FileShare.None, so other opens fail until Dispose. The
 * constructor throws if the file is missing or can't be opened this way.
 */
using System;
using System.IO;

namespace nCrunch.Common.IO
{
	public class FileLock : IDisposable
	{
		private FileStream _fileStream;

		public FileLock(FilePath file)
		{
			_fileStream = new FileStream(file.AbsolutePath, FileMode.Open, FileAccess.Write, FileShare.None);
		}

		public void Dispose()
		{
			_fileStream.Dispose();
		}
	}
}
