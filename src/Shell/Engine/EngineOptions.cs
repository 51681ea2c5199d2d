using System;

namespace WorkerShell.Engine;

/// <summary>
/// Where the engine is and how <see cref="EngineProcess"/> brings it up. The engine is handed only
/// <see cref="Host"/>, so every URL is built from it.
/// </summary>
public sealed class EngineOptions
{
    public required string ExecutablePath { get; init; }

    /// <summary>The host:port the engine listens on.</summary>
    public required string Host { get; init; }

    public int SpawnAttempts { get; init; } = 3;

    public TimeSpan StartupTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan PortReleaseDelay { get; init; } = TimeSpan.FromSeconds(1);

    public string HealthUrl => $"http://{Host}/health";

    /// <summary>Read with GET, set with POST.</summary>
    public string ActiveLocalCollectionUrl => $"http://{Host}/local/collection/active";

    public string NewLocalCollectionUrl => $"http://{Host}/local/collection/new";

    public string AddLocalAppUrl => $"http://{Host}/local/apps";

    public string WhoAmIUrl => $"http://{Host}/whoami";
}
