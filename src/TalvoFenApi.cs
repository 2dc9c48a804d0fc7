/*
 * Client for the platform's login, project, manifest and file endpoints, using one HttpClient
 * bound to an origin that ParseOrigin can check first. Cookies set by any response, such as login,
 * are kept and resent on later calls. JSON calls go through SendAsync, which validates the status
 * with CheckAsync before deserializing, while downloads stream the body under a size cap. Every
 * failure status surfaces as HttpRequestException carrying the status code.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalvoFen.Windows;

internal sealed class TalvoFenApi(Uri origin) : ISyncApi, IDisposable
{
    public const string LocalPreviewOrigin = "http://127.0.0.1:8797/";
    /// <summary>
    /// With redirects off, a 3xx reply reaches CheckAsync as a non-success status and is thrown
    /// rather than followed.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true })
    {
        BaseAddress = origin,
        Timeout = TimeSpan.FromSeconds(25),
    };
    private const int FileLimit = 2_097_152;

    public static Uri ParseOrigin(string address)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps
                && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            || uri.UserInfo.Length != 0
            || uri.AbsolutePath != "/"
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new ArgumentException("Informe o endereço HTTPS da plataforma ou o endereço HTTP da prévia local.");
        }
        return uri;
    }

    public async Task<Account> LoginAsync(string email, string password, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/login")
        {
            Content = JsonContent.Create(new { email, password }),
        };
        return (await SendAsync<AccountResponse>(request, ct)).User;
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/logout");
        using var response = await client.SendAsync(request, ct);
        await CheckAsync(response, ct);
    }

    public async Task<IReadOnlyList<SyncProject>> GetProjectsAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/sync/projects");
        // A 404 here is rethrown with a clearer message, keeping the status code; a loopback
        // origin on port 8795 gets text pointing to the LocalPreviewOrigin address instead.
        try { return (await SendAsync<ProjectsResponse>(request, ct)).Projects; }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new HttpRequestException(client.BaseAddress is { IsLoopback: true, Port: 8795 }
                ? "Esta prévia web não tem sincronização. Use http://127.0.0.1:8797/ para o teste no Windows."
                : "Este servidor ainda não oferece a sincronização da Obra Zip para Windows.", ex, ex.StatusCode);
        }
    }

    public async Task<SyncManifest> GetManifestAsync(string projectId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ProjectRoute(projectId, "manifest"));
        return await SendAsync<SyncManifest>(request, ct);
    }

    public async Task<string> CreateFolderAsync(string projectId, string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, ProjectRoute(projectId, "folder") + "?path=" + Uri.EscapeDataString(path));
        return (await SendAsync<FolderResponse>(request, ct)).Path;
    }

    public async Task<byte[]> DownloadAsync(string projectId, string path, int revision, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            FileRoute(projectId, path) + "&revision=" + revision);
        // ResponseHeadersRead returns once headers arrive, so the client Timeout no longer bounds
        // the body; the linked deadline below reapplies it to the reading loop while still
        // honouring ct.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        await CheckAsync(response, ct);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(client.Timeout);
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, deadline.Token)) != 0)
        {
            // The check runs before writing, so a body of exactly 2,097,152 bytes (2 × 1024 ×
            // 1024) is accepted; with 2,080,000 bytes held, a 32,768-byte chunk makes 2,112,768
            // and throws.
            if (output.Length + count > FileLimit) throw new IOException("O download excedeu o limite de 2 MiB.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    public async Task<SyncFile> UploadAsync(string projectId, string path, int baseRevision, byte[] content, CancellationToken ct)
    {
        using var request = EditRequest(HttpMethod.Put, projectId, path, baseRevision);
        request.Content = new ByteArrayContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return await SendAsync<SyncFile>(request, ct);
    }

    public async Task<SyncFile> DeleteAsync(string projectId, string path, int baseRevision, CancellationToken ct)
    {
        using var request = EditRequest(HttpMethod.Delete, projectId, path, baseRevision);
        return await SendAsync<SyncFile>(request, ct);
    }

    /// <summary>
    /// Sends baseRevision as a header, formatted with the invariant culture so the digits never
    /// depend on the user's locale.
    /// </summary>
    private static HttpRequestMessage EditRequest(HttpMethod method, string projectId, string path, int baseRevision)
        => new(method, FileRoute(projectId, path))
        {
            Headers = { { "X-TalvoFen-Base-Revision", baseRevision.ToString(CultureInfo.InvariantCulture) } },
        };

    /// <summary>
    /// Escaping keeps the id one segment, so "a/b" becomes "a%2Fb"; FileRoute appends "?path=",
    /// which lets DownloadAsync add "&amp;revision=".
    /// </summary>
    private static string ProjectRoute(string projectId, string action)
        => "/api/sync/projects/" + Uri.EscapeDataString(projectId) + "/" + action;

    private static string FileRoute(string projectId, string path)
        => ProjectRoute(projectId, "file") + "?path=" + Uri.EscapeDataString(path);

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await client.SendAsync(request, ct);
        await CheckAsync(response, ct);
        // A body of JSON null deserializes to null and becomes an IOException, so callers never
        // receive a null result.
        return await response.Content.ReadFromJsonAsync<T>(ct)
            ?? throw new IOException("A plataforma retornou uma resposta vazia.");
    }

    private static async Task CheckAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        // Only an exact application/json type is parsed for an error field; malformed JSON is
        // ignored, so the generic status message is used instead.
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            try { message = (await response.Content.ReadFromJsonAsync<ErrorResponse>(ct))?.Error; }
            catch (JsonException) { }
        }
        // For example, a 404 without server text gets the sync-specific message, while a bare 500
        // yields text ending in "código HTTP 500".
        if (response.StatusCode == HttpStatusCode.NotFound && message is null)
            message = "O endereço da plataforma não oferece esta função de sincronização.";
        throw new HttpRequestException(message ?? $"A plataforma retornou o código HTTP {(int)response.StatusCode}.", null, response.StatusCode);
    }

    public void Dispose() => client.Dispose();

    /// <summary>
    /// These private records mirror the JSON wrappers; ReadFromJsonAsync uses web defaults, so
    /// camelCase names such as user and projects bind case-insensitively.
    /// </summary>
    private sealed record AccountResponse(Account User);
    private sealed record ProjectsResponse(List<SyncProject> Projects);
    private sealed record FolderResponse(string Path);
    private sealed record ErrorResponse(string Error);
}
