using System.Text;
using static TalvoFen.Windows.Tests.PlatformFixture;

namespace TalvoFen.Windows.Tests;

public sealed class SyncEngineTests(PlatformFixture platform) : IClassFixture<PlatformFixture>
{
    private const string Aurora = "Residencial Aurora";

    [Fact]
    public async Task APassMovesChangesBothWaysWithinTheWriteFolders()
    {
        var (anaApi, ana, anaFolder) = await MirrorAsync(AnaEmail, AnaKey);
        var (brunoApi, bruno, brunoFolder) = await MirrorAsync(BrunoEmail, BrunoKey);
        using (anaApi)
        using (brunoApi)
        {
            await ana.SyncAsync(default);
            Assert.True(Directory.Exists(Path.Combine(anaFolder, "Edifício Boreal", "Elétrica")));
            await bruno.SyncAsync(default);
            string anaFile = Path.Combine(anaFolder, Aurora, "Arquitetura", "Cortes", "planta.txt");
            string brunoFile = Path.Combine(brunoFolder, Aurora, "Arquitetura", "Cortes", "planta.txt");

            // A new file in a new folder of Ana's write folder goes up and reaches Bruno.
            Directory.CreateDirectory(Path.GetDirectoryName(anaFile)!);
            File.WriteAllText(anaFile, "v1");
            SyncReport sent = await ana.SyncAsync(default);
            Assert.Equal((0, 1, 0, 1), (sent.Downloaded, sent.Uploaded, sent.Deleted, sent.FoldersUploaded));
            Assert.Empty(sent.Issues);
            Assert.Equal(1, (await bruno.SyncAsync(default)).Downloaded);
            Assert.Equal("v1", File.ReadAllText(brunoFile));

            // A change on the platform comes down, with the platform's time.
            File.WriteAllText(anaFile, "v2");
            Assert.Equal(1, (await ana.SyncAsync(default)).Uploaded);
            Assert.Equal(1, (await bruno.SyncAsync(default)).Downloaded);
            Assert.Equal("v2", File.ReadAllText(brunoFile));
            SyncFile current = (await brunoApi.GetManifestAsync("p-aurora", default)).Files.Single(f => f.Path == "Arquitetura/Cortes/planta.txt");
            Assert.Equal(current.ModifiedAt.UtcDateTime, File.GetLastWriteTimeUtc(brunoFile), TimeSpan.FromSeconds(1));

            // Outside Bruno's write folders, a removal comes back and a change is reported, not sent.
            File.Delete(brunoFile);
            Assert.Equal(1, (await bruno.SyncAsync(default)).Downloaded);
            Assert.Equal("v2", File.ReadAllText(brunoFile));
            File.WriteAllText(brunoFile, "Bruno");
            for (int pass = 0; pass < 2; pass++)
            {
                SyncReport refused = await bruno.SyncAsync(default);
                Assert.Equal(0, refused.Uploaded);
                Assert.Contains(refused.Issues, issue => issue.Contains(Aurora + "/Arquitetura/Cortes/planta.txt"));
            }
            Assert.Equal(0, (await ana.SyncAsync(default)).Downloaded);

            // A local removal deletes on the platform.
            File.Delete(anaFile);
            Assert.Equal(1, (await ana.SyncAsync(default)).Deleted);
            Assert.True((await anaApi.GetManifestAsync("p-aurora", default)).Files.Single(f => f.Path == "Arquitetura/Cortes/planta.txt").Deleted);
        }
    }

    [Fact]
    public async Task AFileChangedOnBothSidesKeepsTheLocalVersionUnderConflitos()
    {
        // Ana's account on two computers.
        var (firstApi, first, firstFolder) = await MirrorAsync(AnaEmail, AnaKey);
        var (secondApi, second, secondFolder) = await MirrorAsync(AnaEmail, AnaKey);
        using (firstApi)
        using (secondApi)
        {
            string firstFile = Path.Combine(firstFolder, Aurora, "Arquitetura", "memorial.txt");
            string secondFile = Path.Combine(secondFolder, Aurora, "Arquitetura", "memorial.txt");
            await first.SyncAsync(default);
            File.WriteAllText(firstFile, "base");
            await first.SyncAsync(default);
            await second.SyncAsync(default);

            File.WriteAllText(firstFile, "do primeiro");
            await first.SyncAsync(default);
            File.WriteAllText(secondFile, "do segundo");
            SyncReport report = await second.SyncAsync(default);

            Assert.Equal("do primeiro", File.ReadAllText(secondFile));
            string parked = Assert.Single(Directory.GetFiles(Path.Combine(secondFolder, "Conflitos", Aurora, "Arquitetura")));
            Assert.StartsWith("memorial (", Path.GetFileName(parked));
            Assert.EndsWith(").txt", parked);
            Assert.Equal("do segundo", File.ReadAllText(parked));
            string issue = Assert.Single(report.Issues);
            Assert.Contains(Path.Combine("Conflitos", Aurora, "Arquitetura", Path.GetFileName(parked)), issue);
            Assert.Equal(0, (await first.SyncAsync(default)).Downloaded);
        }
    }

    /// <summary>
    /// An account's mirror as SyncWindow joins it: the signed-in TalvoFenApi handed to a SyncEngine
    /// over a folder of its own.
    /// </summary>
    private async Task<(TalvoFenApi Api, SyncEngine Engine, string Folder)> MirrorAsync(string email, string key)
    {
        TalvoFenApi api = await platform.SignInAsync(email, key);
        string folder = platform.NewFolder();
        return (api, new SyncEngine(api, folder, Path.Combine(platform.NewFolder(), "state.json")), folder);
    }
}
