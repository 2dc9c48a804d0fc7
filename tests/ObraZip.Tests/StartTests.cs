namespace TalvoFen.Windows.Tests;

public sealed class StartTests
{
    [Fact]
    public void ParseOriginTakesHttpsAnywhereAndPlainHttpOnlyOnLoopback()
    {
        Assert.Equal("https://obras.exemplo.com.br/", TalvoFenApi.ParseOrigin(" https://obras.exemplo.com.br ").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:8797/", TalvoFenApi.ParseOrigin(TalvoFenApi.LocalPreviewOrigin).AbsoluteUri);
        Assert.True(TalvoFenApi.ParseOrigin("http://localhost:8797").IsLoopback);
        foreach (string address in new[]
        {
            "http://obras.exemplo.com.br/", "ftp://127.0.0.1/", "obras.exemplo.com.br",
            "https://obras.exemplo.com.br/api", "https://obras.exemplo.com.br/?conta=1",
            "https://obras.exemplo.com.br/#inicio", "https://ana:chave@obras.exemplo.com.br/",
        })
        {
            Assert.Throws<ArgumentException>(() => TalvoFenApi.ParseOrigin(address));
        }
    }

    [Fact]
    public async Task WatcherStartsAPassForMirrorChangesButNotForConflitosOrTheCache()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obrazip-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        foreach (string name in new[] { "Conflitos", ".TalvoFen", "Projeto" }) Directory.CreateDirectory(Path.Combine(folder, name));
        using var passes = new SemaphoreSlim(0);
        using var stop = new CancellationTokenSource();
        // The heartbeat is far off, so any pass here comes from the watcher.
        Task loop = SyncSchedule.RunAsync(folder, () => { passes.Release(); return Task.CompletedTask; }, stop.Token, TimeSpan.FromMinutes(10));
        try
        {
            await Task.Delay(1000);
            File.WriteAllText(Path.Combine(folder, "Conflitos", "planta (2026-12-13 10-00-00).txt"), "local");
            File.WriteAllText(Path.Combine(folder, ".TalvoFen", "download.tmp"), "cache");
            Assert.False(await passes.WaitAsync(TimeSpan.FromSeconds(5)));

            File.WriteAllText(Path.Combine(folder, "Projeto", "planta.txt"), "mirror");
            Assert.True(await passes.WaitAsync(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            stop.Cancel();
            await loop;
            Directory.Delete(folder, recursive: true);
        }
    }
}
