using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WorkerShell.Engine;
using Xunit;

namespace WorkerShell.Tests;

/// <summary>Each job of EngineProcess against the engine stand-in; one class, so they run one at a time.</summary>
public sealed class EngineProcessTests : IDisposable
{
    private static readonly string EnginePath =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ComputeEngine.exe" : "ComputeEngine");

    private readonly string _temp = Directory.CreateTempSubdirectory().FullName;
    private readonly EngineProcess _engine = new(new EngineOptions { ExecutablePath = EnginePath, Host = FreeHost() });
    private readonly List<string> _events = [];

    public EngineProcessTests()
    {
        _engine.Restarting += () => _events.Add("Restarting");
        _engine.Ready += () => _events.Add("Ready");
    }

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_temp, true);
    }

    private static string FreeHost()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    [Fact]
    public async Task StartBringsTheEngineUpHealthy()
    {
        await _engine.StartAsync();

        Assert.Equal(["Ready"], _events);
        var health = await _engine.TryGetHealthAsync();
        Assert.Equal("local", health.Environment);
        Assert.False(string.IsNullOrEmpty(health.ComputeVersion));
    }

    [Fact]
    public async Task StartFailsWhenTheEngineNeverComesUp()
    {
        using var held = new TcpListener(IPAddress.Loopback, 0);
        held.Start();
        using var engine = new EngineProcess(new EngineOptions
        {
            ExecutablePath = EnginePath,
            Host = $"127.0.0.1:{((IPEndPoint)held.LocalEndpoint).Port}",
            SpawnAttempts = 2,
            StartupTimeout = TimeSpan.FromSeconds(5),
            PortReleaseDelay = TimeSpan.FromMilliseconds(100)
        });

        await Assert.ThrowsAsync<InvalidOperationException>(engine.StartAsync);
    }

    [Fact]
    public async Task RestartReplacesTheEngine()
    {
        await _engine.StartAsync();
        var replaced = Process.GetProcessesByName("ComputeEngine").Single().Id;
        _events.Clear();

        await _engine.RestartAsync();

        Assert.Equal(["Restarting", "Ready"], _events);
        Assert.NotEqual(replaced, Process.GetProcessesByName("ComputeEngine").Single().Id);
        Assert.NotNull((await _engine.TryGetHealthAsync()).ComputeVersion);
    }

    [Fact]
    public async Task EngineKilledFromOutsideIsRestarted()
    {
        var shellLog = Path.Combine(Path.GetDirectoryName(StoragePaths.EngineLogDir)!, "shell.log");
        var linesBefore = File.Exists(shellLog) ? File.ReadAllLines(shellLog).Length : 0;
        await _engine.StartAsync();

        Process.GetProcessesByName("ComputeEngine").Single().Kill();
        for (var waited = 0; _events.Count < 3 && waited < 300; waited++)
            await Task.Delay(100);

        Assert.Equal(["Ready", "Restarting", "Ready"], _events);
        Assert.NotNull((await _engine.TryGetHealthAsync()).ComputeVersion);
        Assert.Contains(File.ReadAllLines(shellLog).Skip(linesBefore), line => line.Contains("exited unexpectedly"));
    }

    [Fact]
    public async Task ActiveCollectionIsReadAndSet()
    {
        await _engine.StartAsync();
        Assert.True(Directory.Exists((await _engine.TryGetActiveCollectionAsync()).Path));

        Assert.Equal(_temp, (await _engine.TrySetActiveCollectionAsync(_temp)).Path);
        Assert.Equal(_temp, (await _engine.TryGetActiveCollectionAsync()).Path);

        Assert.Null((await _engine.TrySetActiveCollectionAsync(Path.Combine(_temp, "missing"))).Path);
        Assert.Equal(_temp, (await _engine.TryGetActiveCollectionAsync()).Path);
    }

    [Fact]
    public async Task NewCollectionIsCreatedAndOpenedOnce()
    {
        await _engine.StartAsync();
        var path = Path.Combine(_temp, "new");

        Assert.Equal(path, (await _engine.TryCreateNewCollectionAsync(path)).Path);
        Assert.True(Directory.Exists(path));
        Assert.Null((await _engine.TryCreateNewCollectionAsync(path)).Path);
    }

    [Fact]
    public async Task LocalAppIsAddedToTheOpenCollection()
    {
        await _engine.StartAsync();
        await _engine.TrySetActiveCollectionAsync(_temp);

        Assert.Equal(_temp, (await _engine.TryAddLocalAppAsync("Ledger")).Path);
        Assert.True(Directory.Exists(Path.Combine(_temp, "Ledger")));
        Assert.Null((await _engine.TryAddLocalAppAsync("")).Path);
    }

    [Fact]
    public async Task SignedInUserIsReadFromTheEngine()
    {
        await _engine.StartAsync();
        Assert.Null(await _engine.TryGetUserEmailAsync());

        Environment.SetEnvironmentVariable("COMPUTE_USER_EMAIL", "ada@example.com");
        try
        {
            using var signedIn = new EngineProcess(new EngineOptions { ExecutablePath = EnginePath, Host = FreeHost() });
            await signedIn.StartAsync();
            Assert.Equal("ada@example.com", await signedIn.TryGetUserEmailAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("COMPUTE_USER_EMAIL", null);
        }
    }

    [Fact]
    public async Task StopEndsTheEngineForGood()
    {
        await _engine.StartAsync();

        _engine.Stop();
        await Task.Delay(500);

        Assert.Empty(Process.GetProcessesByName("ComputeEngine"));
        Assert.Equal(default, await _engine.TryGetHealthAsync());
        Assert.Equal(["Ready"], _events);
        _engine.Dispose();
    }
}
