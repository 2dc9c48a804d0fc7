using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace TalvoFen.Windows.Tests;

/// <summary>
/// The platform stand-in, started on a free loopback port for one test class, with the seeded
/// accounts of stubs/platform/seed.json.
/// </summary>
public sealed class PlatformFixture : IDisposable
{
    public const string AnaEmail = "ana@exemplo.com.br", AnaKey = "chave-ana-2026";
    public const string BrunoEmail = "bruno@exemplo.com.br", BrunoKey = "chave-bruno-2026";
    private readonly Process process;
    private readonly string scratch = Path.Combine(Path.GetTempPath(), "obrazip-tests-" + Guid.NewGuid().ToString("N"));

    public PlatformFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Origin = new Uri($"http://127.0.0.1:{port}/");
        string platform = typeof(PlatformFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Platform").Value!;
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{platform}\" --urls {Origin}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        // Generous: the machine that runs the tests is shared and slow at times.
        for (var started = Stopwatch.StartNew(); ; Thread.Sleep(200))
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (started.Elapsed < TimeSpan.FromSeconds(60) && !process.HasExited) { }
        }
    }

    public Uri Origin { get; }

    internal async Task<TalvoFenApi> SignInAsync(string email, string key)
    {
        var api = new TalvoFenApi(Origin);
        await api.LoginAsync(email, key, CancellationToken.None);
        return api;
    }

    public string NewFolder() => Directory.CreateDirectory(Path.Combine(scratch, Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit(5000);
        if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true);
    }
}
