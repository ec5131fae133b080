/*
 * Holds a block of text either in memory or, from 8000 characters up, in a UTF-16 file under the
 * snapshot cache directory with an open stream kept for reading it back. A null _text marks the
 * on-disk case, which GetText uses to choose where to read from. Read and Write use a compact
 * buffer format with an optional hash, then either a file name relative to a storage directory or
 * the text itself. Clear and Dispose release the stream, and Clear also deletes the storage file.
 */
using nCrunch.Common.Buffering;
using nCrunch.Common.IO;
using nCrunch.Common.Serialization;
using nCrunch.Core;
using nCrunch.TestExecution;
using System;
using System.IO;
using System.Text;
using nCrunch.Common;

namespace nCrunch.Client.Model
{
	[RequiresTypeForSerialization(typeof(FilePath))]
	[RequiresTypeForSerialization(typeof(Hash))]
	[RequiresTypeForSerialization(typeof(string))]
	public class StoredText : IDisposable, ISelfSerializable
	{
		private FileStream _stream;
		/// <summary>
		/// Empty for a new instance; null means the content lives in the storage file.
		/// </summary>
		private string _text = String.Empty;
		private Hash _hash;
		
		/// <summary>
		/// Adopts an existing storage file, opening it read-only and shared for reading; a null
		/// hash is computed later by the Hash property from the file.
		/// </summary>
		public StoredText(FilePath existingStorageFilePath, Hash hash = null)
			: this()
		{
			StorageFilePath = existingStorageFilePath;
			_stream = new FileStream(StorageFilePath.AbsolutePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
			_text = null;
			_hash = hash;
		}

		public StoredText()
		{
		}

		public void Serialize(SerializationContext context)
		{
			context.Serializer.Serialize(context, StorageFilePath, typeof(FilePath));
			context.Serializer.Serialize(context, _hash, typeof(Hash));
			context.Serializer.Serialize(context, _text, typeof(string));
		}
		
		public void Deserialize(DeserializationContext context)
		{
			StorageFilePath = (FilePath)context.Serializer.Deserialize(context, typeof(FilePath));
			_hash = (Hash)context.Serializer.Deserialize(context, typeof(Hash));
			_text = (string)context.Serializer.Deserialize(context, typeof(string));
		}

		/// <summary>
		/// Mirror of Write. When the named file no longer exists, an empty StoredText is returned
		/// and the hash that was read is dropped.
		/// </summary>
		public static StoredText Read(BufferReader reader, DirectoryPath storageDir)
		{
			Hash hash = reader.ReadBoolean() ? Hash.Read(reader) : null;

			bool readFromDisk = reader.ReadBoolean();
			if (readFromDisk)
			{
				string fileName = reader.ReadString();
				FilePath filePath = FilePath.FromDirectory(storageDir, fileName);
				
				if (filePath.Exists())
					return new StoredText(filePath, hash);
				return new StoredText();
			}
			var storedText = new StoredText();
			storedText.SetText(reader.ReadString(), hash);
			return storedText;
		}

		public void Write(BufferWriter writer, DirectoryPath storageDir)
		{
			if (_hash != null)
			{
				writer.Write(true);
				_hash.Write(writer);
			}
			else
			{
				writer.Write(false);
			}

			bool storageFilePathPresent = StorageFilePath != null;

			writer.Write(storageFilePathPresent);
			if (storageFilePathPresent)
			{
				// Only the relative path is written when the text is on disk; the text itself is
				// written only for in-memory content.
				writer.Write(StorageFilePath.MakeRelativeTo(storageDir));
				return;
			}
			writer.Write(GetText());
		}
		
		/// <summary>
		/// Clearing first closes and deletes any earlier storage file before new content is stored.
		/// A missing hash is computed from the text with Unicode encoding.
		/// </summary>
		public void SetText(string text, Hash hash = null)
		{
			Clear();
			text = text ?? string.Empty;
			_hash = hash ?? new Hash(text, Encoding.Unicode);
			// 7999 characters stay in memory; 8000 or more go to a file of twice that many bytes.
			if ((text.Length) >= 8000)
			{
				storeText(text);
				return;
			}
			
			_text = text;
		}

		private void storeText(string text)
		{
			_text = null;
			// Files go into a StoredText directory under the cache storage directory of the
			// ISnapshot service, created if absent, with a dash-free GUID as the name.
			var cacheDirectory = DirectoryPath.FromDirectory(ServiceLocator.Get<ISnapshot>().CacheStorageDirectoryPath, @"\StoredText");
			cacheDirectory.EnsureExists();
			StorageFilePath = FilePath.FromDirectory(cacheDirectory, generateStorageFileName());
			writeTextToStorageFile(text);
		}

		private void writeTextToStorageFile(string text)
		{
			// The stream is left open after writing so GetText can seek back to the start and
			// reread it.
			_stream = new FileStream(StorageFilePath.AbsolutePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			byte[] bytes = Encoding.Unicode.GetBytes(text);
			_stream.Write(bytes, 0, bytes.Length);
		}

		private string readTextFromStorageFile()
		{
			// After Deserialize or Dispose there is no stream, so the file is read directly; if it
			// has been deleted, a fixed notice is returned instead of the text.
			if(_stream == null)
			{
				if (!StorageFilePath.Exists())
					return "Text data for this test has been cleared and should refresh momentarily.  If you continue to see this message, try re-running the test.";

				return Encoding.Unicode.GetString(StorageFilePath.ReadContentAsBinary(false));
			}
			_stream.Position = 0L;
			byte[] buffer = new byte[_stream.Length];
			_stream.Read(buffer, 0, buffer.Length);
			return Encoding.Unicode.GetString(buffer);
		}

		private string generateStorageFileName()
		{
			return Guid.NewGuid().ToString().Replace("-", "");
		}

		public string GetText()
		{
			if (_text == null)
				return readTextFromStorageFile();
			return _text;
		}

		/// <summary>
		/// Computed lazily from the storage file when no hash was supplied, then cached.
		/// </summary>
		public Hash Hash
		{
			get
			{
				if (_hash == null && StorageFilePath != null)
				{
					_hash = new Hash(StorageFilePath);
				}
				return _hash;
			}
		}

		public FilePath StorageFilePath { get; private set; }

		public void Clear()
		{
			_text = String.Empty;
			_hash = null;
			Dispose();
			// Delete failures are ignored and the path is dropped anyway, so the instance no
			// longer refers to the file.
			if (StorageFilePath != null)
			{
				try
				{
					StorageFilePath.Delete(false);
				}
				catch
				{
				}
				StorageFilePath = null;
			}
		}

		/// <summary>
		/// Closes only the stream; the storage file stays on disk and can still be read through
		/// StorageFilePath.
		/// </summary>
		public void Dispose()
		{
			if (_stream != null)
			{
				_stream.Close();
				_stream = null;
			}
		}
	}
}
