// Stand-in for the Windows Runtime storage types (Windows.Storage) that TelviDex calls, over the
// file system: the Pictures library is the user's Pictures folder. Not the real platform.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        OpenIfExists = 3,
    }

    public enum FileAccessMode
    {
        Read = 0,
    }

    public static class KnownFolders
    {
        public static StorageFolder PicturesLibrary => new StorageFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify));
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// The collision option is ignored: an existing file is always opened, never replaced or
        /// renamed, which matches OpenIfExists, the only value defined here.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            Directory.CreateDirectory(Path);
            string path = System.IO.Path.Combine(Path, desiredName);
            new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite).Dispose();
            return Task.FromResult(new StorageFile(path));
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The file was not found: " + path, path);
            }
            return Task.FromResult(new StorageFile(path));
        }

        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(File.OpenRead(Path)));
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this global::Windows.Storage.StorageFile file)
        {
            return Task.FromResult<Stream>(new FileStream(file.Path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite));
        }
    }
}
