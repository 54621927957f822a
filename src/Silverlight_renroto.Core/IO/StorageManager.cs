/*
 * Wraps System.IO file and directory calls with a few conveniences. Deletes check first that the
 * target exists, and GetDirectoryNames returns an empty list for a missing folder. The open
 * helpers hand the stream to a callback and close the file afterwards. Their short overloads
 * default to read-write access with no sharing, and OpenFileAndDo runs through OpenFileAndGet.
 */
using System;
using System.IO;

namespace Silverlight_renroto.Core.IO
{
	public class StorageManager
	{
		public bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public bool DirectoryExists(string path)
		{
			return Directory.Exists(path);
		}

		public void CreateDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		public void CreateFile(string path)
		{
			// Disposing at once releases the handle, so the new empty file is not left open; an
			// existing file is truncated to zero length.
			File.Create(path).Dispose();
		}

		public void DeleteFile(string path)
		{
			File.Delete(path);
		}

		public void DeleteFileIfExists(string path)
		{
			if (FileExists(path))
				DeleteFile(path);
		}

		public void DeleteDirectory(string path)
		{
			if (DirectoryExists(path))
				Directory.Delete(path, true);
		}

		public void CleanUpAndDeleteDirectory(string path)
		{
			DeleteDirectory(path);
		}

		public string[] GetDirectoryNames(string path)
		{
			return DirectoryExists(path) ? Directory.GetDirectories(path) : new string[0];
		}

		public string[] GetFileNames(string path)
		{
			// Unlike GetDirectoryNames, a missing folder throws DirectoryNotFoundException here.
			return Directory.GetFiles(path);
		}

		public T OpenFileAndGet<T>(string path, FileMode mode, Func<Stream, T> func)
		{
			return OpenFileAndGet(path, mode, FileAccess.ReadWrite, FileShare.None, func);
		}

		public T OpenFileAndGet<T>(string path, FileMode mode, FileAccess access, FileShare share, Func<Stream, T> func)
		{
			// The stream is disposed as soon as func returns, so func must finish all reading and
			// writing before it returns.
			using (var file = File.Open(path, mode, access, share))
				return func(file);
		}

		public void OpenFileAndDo(string path, FileMode mode, Action<Stream> action)
		{
			OpenFileAndDo(path, mode, FileAccess.ReadWrite, FileShare.None, action);
		}

		public void OpenFileAndDo(string path, FileMode mode, FileAccess access, FileShare share, Action<Stream> action)
		{
			OpenFileAndGet<object>(path, mode, access, share, file =>
			{
				action(file);
				return null;
			});
		}
	}
}
