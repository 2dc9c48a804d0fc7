// Stand-in for the TalvoFen platform, which can't be had here: a small working server for the
// sign-in and sync calls that src/TalvoFenApi.cs makes, with the users and projects of seed.json
// and every other state in memory. Start: dotnet run --project stubs/platform -- --urls http://127.0.0.1:8797
using System.Security.Cryptography;
using System.Text.Json;

const int FileLimit = 2_097_152;
const string SessionCookie = "talvofen_sessao";

var app = WebApplication.CreateBuilder(args).Build();
var seed = JsonSerializer.Deserialize<Seed>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
var sessions = new Dictionary<string, User>();
// Every revision of every path, per project; the last one is current, and a deleted one has no content.
var files = seed.Projects.ToDictionary(p => p.Id, _ => new Dictionary<string, List<Revision>>(StringComparer.OrdinalIgnoreCase));
var folders = seed.Projects.ToDictionary(p => p.Id, p => new SortedSet<string>(p.Folders, StringComparer.OrdinalIgnoreCase));
// One lock for all of it: the handlers are short and the stand-in serves a handful of clients.
var gate = new object();

app.MapPost("/api/login", (LoginRequest login, HttpContext context) =>
{
    var user = seed.Users.FirstOrDefault(u => u.Email.Equals(login.Email, StringComparison.OrdinalIgnoreCase) && u.AccessKey == login.Password);
    if (user is null) return Error(401, "E-mail ou chave de acesso incorretos.");
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    lock (gate) sessions[token] = user;
    context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true });
    return Results.Ok(new { user = new { user.Id, user.Name, user.Email, user.Role } });
});

app.MapPost("/api/logout", (HttpContext context) =>
{
    lock (gate) sessions.Remove(context.Request.Cookies[SessionCookie] ?? "");
    context.Response.Cookies.Delete(SessionCookie);
    return Results.NoContent();
});

app.MapGet("/api/sync/projects", (HttpContext context) =>
{
    lock (gate)
    {
        if (SessionUser(context) is not { } user) return Error(401, "Sessão expirada. Entre novamente.");
        return Results.Ok(new
        {
            projects = seed.Projects.Where(p => p.Members.ContainsKey(user.Id))
                .Select(p => new { p.Id, p.Name, p.Members[user.Id].Role, p.Members[user.Id].WriteFolders }),
        });
    }
});

app.MapGet("/api/sync/projects/{id}/manifest", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (Resolve(context, id, out var member) is { } error) return error;
        return Results.Ok(new
        {
            files = files[id].Select(entry => Describe(entry.Key, entry.Value[^1], member)),
            folders = folders[id],
            folderWrites = member.Role == "editor",
        });
    }
});

app.MapPut("/api/sync/projects/{id}/folder", (HttpContext context, string id, string path) =>
{
    lock (gate)
    {
        if (Resolve(context, id, out var member, path) is { } error) return error;
        folders[id].Add(path);
        return Results.Ok(new { path });
    }
});

app.MapGet("/api/sync/projects/{id}/file", (HttpContext context, string id, string path, int revision) =>
{
    lock (gate)
    {
        if (Resolve(context, id, out _) is { } error) return error;
        var found = files[id].GetValueOrDefault(path)?.FirstOrDefault(r => r.Number == revision);
        return found?.Content is { } content
            ? Results.Bytes(content, "application/octet-stream")
            : Error(404, "Esta revisão do arquivo não existe na plataforma.");
    }
});

app.MapPut("/api/sync/projects/{id}/file", async (HttpContext context, string id, string path) =>
{
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    lock (gate)
    {
        if (Resolve(context, id, out var member, path) is { } error) return error;
        if (body.Length > FileLimit) return Error(413, "O arquivo excede o limite de 2 MiB da plataforma.");
        return Store(context, id, path, member, body.ToArray());
    }
});

app.MapDelete("/api/sync/projects/{id}/file", (HttpContext context, string id, string path) =>
{
    lock (gate)
    {
        if (Resolve(context, id, out var member, path) is { } error) return error;
        if (files[id].GetValueOrDefault(path)?[^1].Content is null) return Error(404, "O arquivo não existe na plataforma.");
        return Store(context, id, path, member, null);
    }
});

app.Run();

IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

User? SessionUser(HttpContext context)
    => context.Request.Cookies[SessionCookie] is { } token ? sessions.GetValueOrDefault(token) : null;

// The error to answer, if any: no session, a project the user is not in, or, when writePath is
// given, a path outside the user's write folders.
IResult? Resolve(HttpContext context, string projectId, out Member member, string? writePath = null)
{
    member = null!;
    if (SessionUser(context) is not { } user) return Error(401, "Sessão expirada. Entre novamente.");
    var project = seed.Projects.FirstOrDefault(p => p.Id == projectId);
    if (project is null || !project.Members.TryGetValue(user.Id, out member!)) return Error(404, "Projeto não encontrado.");
    if (writePath is not null && !CanWrite(member, writePath)) return Error(403, "Você não tem permissão para alterar esta pasta.");
    return null;
}

// A new revision on the base revision the client names; null content records a deletion.
IResult Store(HttpContext context, string projectId, string path, Member member, byte[]? content)
{
    var revisions = files[projectId].GetValueOrDefault(path) ?? (files[projectId][path] = []);
    int current = revisions.Count == 0 ? 0 : revisions[^1].Number;
    int.TryParse(context.Request.Headers["X-TalvoFen-Base-Revision"], out int baseRevision);
    if (baseRevision != current) return Error(409, "O arquivo foi alterado na plataforma por outra pessoa.");
    var revision = new Revision(current + 1, content,
        content is null ? "" : Convert.ToHexStringLower(SHA256.HashData(content)), DateTimeOffset.UtcNow);
    revisions.Add(revision);
    return Results.Ok(Describe(path, revision, member));
}

static bool CanWrite(Member member, string path) => member.Role == "editor" && member.WriteFolders.Any(folder =>
    path.Equals(folder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));

static SyncFile Describe(string path, Revision revision, Member member) => new(path, revision.Number, revision.Content is null,
    revision.Sha256, revision.Content?.Length ?? 0, revision.ModifiedAt, !CanWrite(member, path));

record Seed(List<User> Users, List<Project> Projects);
record User(string Id, string Name, string Email, string AccessKey, string Role);
record Project(string Id, string Name, List<string> Folders, Dictionary<string, Member> Members);
record Member(string Role, List<string> WriteFolders);
record LoginRequest(string Email, string Password);
record Revision(int Number, byte[]? Content, string Sha256, DateTimeOffset ModifiedAt);
record SyncFile(string Path, int Revision, bool Deleted, string Sha256, int Size, DateTimeOffset ModifiedAt, bool ReadOnly);
