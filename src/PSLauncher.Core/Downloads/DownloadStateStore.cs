/*
 * Where downloads live on disk: one folder under the launcher's data folder, holding the partial
 * (and finished) archive of each version directly in it.
 */
using PSLauncher.Core.Configuration;

namespace PSLauncher.Core.Downloads;

public interface IDownloadStateStore
{
    string GetDownloadsDirectory();
    string GetPartialPath(string version);
    long GetPartialSize(string version);
}

public sealed class DownloadStateStore : IDownloadStateStore
{
    private readonly string _directory;

    public DownloadStateStore() : this(Path.Combine(LocalConfig.AppDataDirectory, "downloads")) { }

    public DownloadStateStore(string directory) => _directory = directory;

    public string GetDownloadsDirectory()
    {
        Directory.CreateDirectory(_directory);
        return _directory;
    }

    public string GetPartialPath(string version) =>
        Path.Combine(GetDownloadsDirectory(), version + ".zip.part");

    public long GetPartialSize(string version)
    {
        var info = new FileInfo(GetPartialPath(version));
        return info.Exists ? info.Length : 0;
    }
}
