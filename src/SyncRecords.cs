/*
 * Immutable records describe a sync manifest's files and folders and sum up one sync run's counts
 * and issues.
 */
namespace TalvoFen.Windows;

internal sealed record SyncFile(string Path, int Revision, bool Deleted, string Sha256, int Size, DateTimeOffset ModifiedAt, bool ReadOnly = false);
/// <summary>
/// FolderWrites is false unless the caller passes it.
/// </summary>
internal sealed record SyncManifest(IReadOnlyList<SyncFile> Files, IReadOnlyList<string> Folders, bool FolderWrites = false);
internal sealed record SyncReport(int Downloaded, int Uploaded, int Deleted, int FoldersUploaded, IReadOnlyList<string> Issues, IReadOnlyList<SyncProject> Projects);
