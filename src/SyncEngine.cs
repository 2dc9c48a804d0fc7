using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalvoFen.Windows;

/// <summary>
/// The mirror pass: each project of the account in <c>accountFolder/&lt;project name&gt;</c>, local
/// versions that lost a conflict under <c>Conflitos</c>, downloads staged in <c>.TalvoFen</c>.
/// statePath keeps, per project and path, the revision and SHA-256 last synced, which is what tells
/// a local change from a change on the platform.
/// </summary>
internal sealed class SyncEngine(ISyncApi api, string accountFolder, string statePath)
{
    // Counts of the pass under way; SyncWindow runs one pass at a time, so fields are enough.
    private int downloaded, uploaded, deleted, foldersUploaded;
    private List<string> issues = [];

    public async Task<SyncReport> SyncAsync(CancellationToken ct)
    {
        downloaded = uploaded = deleted = foldersUploaded = 0;
        issues = [];
        IReadOnlyList<SyncProject> projects = await api.GetProjectsAsync(ct);
        Dictionary<string, Dictionary<string, Synced>> state = LoadState();
        try
        {
            foreach (SyncProject project in projects)
            {
                if (!state.TryGetValue(project.Id, out var synced))
                    state[project.Id] = synced = new(StringComparer.OrdinalIgnoreCase);
                await SyncProjectAsync(project, synced, ct);
            }
        }
        // Saved when the pass fails part-way too, so the work done so far is not taken for a change.
        finally { SaveState(state); }
        return new SyncReport(downloaded, uploaded, deleted, foldersUploaded, issues, projects);
    }

    private async Task SyncProjectAsync(SyncProject project, Dictionary<string, Synced> synced, CancellationToken ct)
    {
        SyncManifest manifest = await api.GetManifestAsync(project.Id, ct);
        string root = Path.GetFullPath(Path.Combine(accountFolder, project.Name));
        Directory.CreateDirectory(root);
        foreach (string folder in manifest.Folders) Directory.CreateDirectory(LocalPath(root, folder));
        var remoteFolders = new HashSet<string>(manifest.Folders, StringComparer.OrdinalIgnoreCase);
        // Folders go first, so the files in a new folder find it on the platform.
        foreach (string folder in Relative(root, Directory.GetDirectories(root, "*", SearchOption.AllDirectories)))
        {
            if (remoteFolders.Contains(folder)) continue;
            if (!manifest.FolderWrites || !CanWrite(project, folder, null))
            {
                issues.Add($"{project.Name}/{folder}: pasta local não enviada; esta pasta é só para consulta.");
                continue;
            }
            try { await api.CreateFolderAsync(project.Id, folder, ct); foldersUploaded++; }
            catch (HttpRequestException ex) when (Refused(ex)) { issues.Add($"{project.Name}/{folder}: {ex.Message}"); }
        }

        var remote = manifest.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        var paths = new SortedSet<string>(remote.Keys.Concat(synced.Keys), StringComparer.OrdinalIgnoreCase);
        paths.UnionWith(Relative(root, Directory.GetFiles(root, "*", SearchOption.AllDirectories)));
        foreach (string path in paths)
        {
            remote.TryGetValue(path, out SyncFile? file);
            try { await SettleAsync(project, root, synced, path, file, ct); }
            catch (HttpRequestException ex) when (Refused(ex)) { issues.Add($"{project.Name}/{path}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Brings one path to agreement; file is the manifest's entry, a tombstone included, or null.
    /// </summary>
    private async Task SettleAsync(SyncProject project, string root, Dictionary<string, Synced> synced, string path, SyncFile? file, CancellationToken ct)
    {
        string local = LocalPath(root, path);
        byte[]? content = File.Exists(local) ? File.ReadAllBytes(local) : null;
        string? localHash = content is null ? null : Convert.ToHexString(SHA256.HashData(content));
        SyncFile? live = file is { Deleted: false } ? file : null;
        string? syncedHash = synced.TryGetValue(path, out Synced? last) ? last.Sha256 : null;

        if (Same(localHash, live?.Sha256))
        {
            Record(synced, path, live);
        }
        else if (Same(localHash, syncedHash))
        {
            // Only the platform changed; a path new to this mirror and absent here lands here too.
            if (live is not null) await DownloadAsync(project, local, synced, path, live, ct);
            else { File.Delete(local); synced.Remove(path); deleted++; }
        }
        else if (Same(live?.Sha256, syncedHash))
        {
            // Only this side changed, so live is the version last synced whenever content is null.
            if (!CanWrite(project, path, file))
            {
                if (content is null) await DownloadAsync(project, local, synced, path, live!, ct);
                else issues.Add($"{project.Name}/{path}: alteração local não enviada; esta pasta é só para consulta.");
            }
            else if (content is null)
            {
                await api.DeleteAsync(project.Id, path, live!.Revision, ct);
                synced.Remove(path);
                deleted++;
            }
            else
            {
                // The manifest's revision is the base: the state's one while the platform is
                // unchanged, and the tombstone's after a delete there.
                try { Record(synced, path, await api.UploadAsync(project.Id, path, file?.Revision ?? 0, content, ct)); uploaded++; }
                catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
                { await ResolveConflictAsync(project, local, synced, path, live, ct); }
            }
        }
        else
        {
            await ResolveConflictAsync(project, local, synced, path, live, ct);
        }
    }

    /// <summary>
    /// Both sides changed: the local version, if any, moves to Conflitos under a time-stamped name
    /// and the platform's version takes its place, so nothing the user wrote is lost.
    /// </summary>
    private async Task ResolveConflictAsync(SyncProject project, string local, Dictionary<string, Synced> synced, string path, SyncFile? live, CancellationToken ct)
    {
        if (File.Exists(local))
        {
            string name = Path.GetFileNameWithoutExtension(local) + DateTime.Now.ToString(" (yyyy-MM-dd HH-mm-ss)") + Path.GetExtension(local);
            string parked = Path.Combine(Path.GetDirectoryName(LocalPath(Path.Combine("Conflitos", project.Name), path))!, name);
            string target = Path.Combine(accountFolder, parked);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(local, target);
            issues.Add($"{project.Name}/{path}: alterado aqui e na plataforma; sua versão local foi guardada em {parked}.");
        }
        if (live is not null) await DownloadAsync(project, local, synced, path, live, ct);
        else synced.Remove(path);
    }

    /// <summary>
    /// Written to the .TalvoFen cache first and then moved into place, so a half-written file never
    /// shows in the mirror.
    /// </summary>
    private async Task DownloadAsync(SyncProject project, string local, Dictionary<string, Synced> synced, string path, SyncFile file, CancellationToken ct)
    {
        byte[] content = await api.DownloadAsync(project.Id, file.Path, file.Revision, ct);
        string cache = Path.Combine(accountFolder, ".TalvoFen");
        Directory.CreateDirectory(cache);
        string temporary = Path.Combine(cache, $"{Guid.NewGuid():N}.tmp");
        File.WriteAllBytes(temporary, content);
        File.SetLastWriteTimeUtc(temporary, file.ModifiedAt.UtcDateTime);
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        File.Move(temporary, local, overwrite: true);
        Record(synced, path, file);
        downloaded++;
    }

    /// <summary>
    /// Only editors write, inside one of their write folders (the folder itself or below it), and
    /// never where the manifest marks the file read-only.
    /// </summary>
    private static bool CanWrite(SyncProject project, string path, SyncFile? file)
        => project.Role == "editor" && file is not { ReadOnly: true } && project.WriteFolders.Any(folder =>
            path.Equals(folder.Trim('/'), StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder.Trim('/') + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A refusal of one file or folder by the platform; a 401 and failures to reach it end the pass.
    /// </summary>
    private static bool Refused(HttpRequestException ex) => ex.StatusCode is { } code && code != HttpStatusCode.Unauthorized;

    private static bool Same(string? hash, string? other) => string.Equals(hash, other, StringComparison.OrdinalIgnoreCase);

    private static void Record(Dictionary<string, Synced> synced, string path, SyncFile? file)
    {
        if (file is null or { Deleted: true }) synced.Remove(path);
        else synced[path] = new Synced(file.Revision, file.Sha256);
    }

    private static string LocalPath(string root, string path) => Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));

    private static IEnumerable<string> Relative(string root, IEnumerable<string> paths)
        => paths.Select(path => path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));

    private Dictionary<string, Dictionary<string, Synced>> LoadState()
    {
        // A missing or malformed file starts from an empty state, like LoadSettings: every path
        // is then new to this mirror.
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Synced>>>(File.ReadAllText(statePath))?
                .ToDictionary(project => project.Key, project => new Dictionary<string, Synced>(project.Value, StringComparer.OrdinalIgnoreCase))
                ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private void SaveState(Dictionary<string, Dictionary<string, Synced>> state)
    {
        // Through a temporary file and a move, as SaveSettings does, so a crash never leaves half a state.
        string temporary = Path.Combine(Path.GetDirectoryName(statePath)!, $"state-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temporary, JsonSerializer.Serialize(state));
        File.Move(temporary, statePath, overwrite: true);
    }

    private sealed record Synced(int Revision, string Sha256);
}
