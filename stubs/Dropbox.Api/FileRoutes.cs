// Stand-in for the Dropbox.Api package and the Dropbox service: paths map under DROPBOX_ROOT,
// and each call completes on another thread, as a network call does.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public class FileRoutes
    {
        /// <summary>
        /// Returns the entries' full local paths, unlike Dropbox.Api, whose ListFolderAsync returns
        /// a ListFolderResult holding entry metadata and a cursor.
        /// </summary>
        public Task<string[]> ListFolderAsync(string path)
        {
            return Task.Run(() => Directory.GetFileSystemEntries(LocalPath(path)));
        }

        public Task<DownloadResponse> DownloadAsync(string path)
        {
            return Task.Run(() => new DownloadResponse(File.ReadAllBytes(LocalPath(path))));
        }

        private static string LocalPath(string path)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("DROPBOX_ROOT"), path.TrimStart('/'));
        }
    }

    public class DownloadResponse : IDisposable
    {
        private readonly byte[] content;

        public DownloadResponse(byte[] content)
        {
            this.content = content;
        }

        public Task<Stream> GetContentAsStreamAsync()
        {
            return Task.Run(() => (Stream)new MemoryStream(content));
        }

        public Task<string> GetContentAsStringAsync()
        {
            return Task.Run(() => new StreamReader(new MemoryStream(content)).ReadToEnd());
        }

        public void Dispose()
        {
        }
    }
}
