using System;

namespace Runtime
{
    /// <summary>
    /// The update manager's access to the release server: the manifest request, the download URL
    /// resolved from the active licence, and the package download with progress and cancel.
    /// </summary>
    public interface IDownloader
    {
        string Fetch(string product, string key, string version);

        string Extract(out string error);

        void DownloadWithProgress(string packageId, string targetPath, Action<long, long> progress, Func<bool> isCancelled);
    }
}
