/*
 * Declares the asynchronous calls to a remote sync service, keyed by project id and path: listing
 * projects, reading a manifest, creating folders, and downloading, uploading or deleting files.
 */
namespace TalvoFen.Windows;

internal interface ISyncApi
{
    Task<IReadOnlyList<SyncProject>> GetProjectsAsync(CancellationToken cancellationToken);

    Task<SyncManifest> GetManifestAsync(string projectId, CancellationToken cancellationToken);

    Task<string> CreateFolderAsync(string projectId, string path, CancellationToken cancellationToken);

    Task<byte[]> DownloadAsync(string projectId, string path, int revision, CancellationToken cancellationToken);

    /// <summary>
    /// Upload and delete both take a base revision and return a SyncFile.
    /// </summary>
    Task<SyncFile> UploadAsync(string projectId, string path, int baseRevision, byte[] content, CancellationToken cancellationToken);

    Task<SyncFile> DeleteAsync(string projectId, string path, int baseRevision, CancellationToken cancellationToken);
}
