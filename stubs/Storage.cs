// Stand-in for the Windows Runtime's Windows.Storage: the local settings are kept in memory for
// the process, the local folder is a folder beside the program, a file stream wraps a FileStream.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
	public enum CreationCollisionOption { ReplaceExisting = 1 }

	public enum FileAccessMode { ReadWrite = 1 }

	public sealed class ApplicationData
	{
		public static ApplicationData Current { get; } = new ApplicationData();

		public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();

		public StorageFolder LocalFolder { get; } = new StorageFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalState"));
	}

	public sealed class ApplicationDataContainer
	{
		public IDictionary<string, object> Values { get; } = new ConcurrentDictionary<string, object>();
	}

	public sealed class StorageFolder
	{
		private readonly string _path;

		internal StorageFolder(string path)
		{
			_path = path;
		}

		/// <summary>
		/// The options argument is ignored; File.Create empties an existing file, as
		/// ReplaceExisting does.
		/// </summary>
		public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) =>
			Task.Run(() =>
			{
				var path = Path.Combine(Directory.CreateDirectory(_path).FullName, desiredName);
				File.Create(path).Dispose();
				return new StorageFile(path);
			}).AsAsyncOperation();
	}

	public sealed class StorageFile
	{
		private readonly string _path;

		internal StorageFile(string path)
		{
			_path = path;
		}

		public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode) =>
			Task.Run(() => (IRandomAccessStream)new FileRandomAccessStream(File.Open(_path, FileMode.Open, FileAccess.ReadWrite))).AsAsyncOperation();
	}
}

namespace Windows.Storage.Streams
{
	public interface IRandomAccessStream : IDisposable
	{
	}

	internal sealed class FileRandomAccessStream : IRandomAccessStream
	{
		internal readonly FileStream Stream;

		internal FileRandomAccessStream(FileStream stream)
		{
			Stream = stream;
		}

		public void Dispose() => Stream.Dispose();
	}
}

namespace System.IO
{
	public static class WindowsRuntimeStreamExtensions
	{
		/// <summary>
		/// Only streams from StorageFile.OpenAsync convert here; the .NET extension accepts any
		/// IRandomAccessStream.
		/// </summary>
		public static Stream AsStreamForWrite(this IRandomAccessStream windowsRuntimeStream) => ((FileRandomAccessStream)windowsRuntimeStream).Stream;
	}
}
