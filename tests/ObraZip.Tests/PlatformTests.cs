using System.Net;
using System.Text;
using static TalvoFen.Windows.Tests.PlatformFixture;

namespace TalvoFen.Windows.Tests;

public sealed class PlatformTests(PlatformFixture platform) : IClassFixture<PlatformFixture>
{
    [Fact]
    public async Task SignInListsTheProjectsAndSignOutEndsTheSession()
    {
        using var api = new TalvoFenApi(platform.Origin);
        var wrong = await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync(AnaEmail, "chave-errada", default));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("E-mail ou chave de acesso incorretos.", wrong.Message);

        Account account = await api.LoginAsync(AnaEmail.ToUpperInvariant(), AnaKey, default);
        Assert.Equal(("Ana Ribeiro", AnaEmail), (account.Name, account.Email));
        IReadOnlyList<SyncProject> projects = await api.GetProjectsAsync(default);
        Assert.Equal(
            ["Residencial Aurora: editor em Arquitetura", "Edifício Boreal: viewer em "],
            projects.Select(p => $"{p.Name}: {p.Role} em {string.Join(", ", p.WriteFolders)}"));

        await api.LogoutAsync(default);
        var after = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetProjectsAsync(default));
        Assert.Equal(HttpStatusCode.Unauthorized, after.StatusCode);
    }

    [Fact]
    public async Task WritesNeedAWriteFolderAndTheCurrentRevision()
    {
        using var api = await platform.SignInAsync(AnaEmail, AnaKey);
        byte[] content = Encoding.UTF8.GetBytes("regras");
        var outside = await Assert.ThrowsAsync<HttpRequestException>(() => api.UploadAsync("p-aurora", "Estrutura/viga.txt", 0, content, default));
        Assert.Equal(HttpStatusCode.Forbidden, outside.StatusCode);
        var viewer = await Assert.ThrowsAsync<HttpRequestException>(() => api.CreateFolderAsync("p-boreal", "Arquitetura/Nova", default));
        Assert.Equal(HttpStatusCode.Forbidden, viewer.StatusCode);

        SyncFile first = await api.UploadAsync("p-aurora", "arquitetura/regras.txt", 0, content, default);
        Assert.Equal(1, first.Revision);
        var stale = await Assert.ThrowsAsync<HttpRequestException>(() => api.UploadAsync("p-aurora", "Arquitetura/regras.txt", 0, content, default));
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        var staleDelete = await Assert.ThrowsAsync<HttpRequestException>(() => api.DeleteAsync("p-aurora", "Arquitetura/regras.txt", 0, default));
        Assert.Equal(HttpStatusCode.Conflict, staleDelete.StatusCode);
    }
}
