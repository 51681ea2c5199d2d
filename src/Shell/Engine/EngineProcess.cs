using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WorkerShell.Interop;

namespace WorkerShell.Engine;

/// <summary>
/// Owns the engine process: spawn -> wait healthy -> attach to the Job Object ->
/// watch for unexpected exit. Any spawn failure must terminate and replace the process;
/// a spawned engine is never assumed usable until its health endpoint answers.
/// </summary>
public sealed class EngineProcess : IDisposable
{
    private readonly EngineOptions _options;
    /// <summary>
    /// This timeout applies to every health, collection, app and whoami call, POSTs included.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly SemaphoreSlim _gate = new(1, 1);

    private JobObject? _job;
    private Process? _process;
    private bool _crashHandlerAttached;
    private bool _disposed;

    public EngineProcess(EngineOptions options) => _options = options;

    /// <summary>Fires while the engine is being replaced, before the new one is healthy.</summary>
    public event Action? Restarting;

    /// <summary>Fires once a replacement engine has passed its health probe.</summary>
    public event Action? Ready;

    public async Task StartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SpawnUntilHealthyLocked().ConfigureAwait(false);
            AttachCrashHandlerLocked();
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate because SemaphoreSlim is not reentrant, so a handler that calls
        // Stop or RestartAsync would otherwise deadlock.
        Ready?.Invoke();
    }

    /// <summary>
    /// Replace a broken engine. Each attempt is a full
    /// kill -> wait (which releases and rebinds the port) -> spawn -> health cycle;
    /// nothing polls blindly on a port without also polling that our process is alive.
    /// </summary>
    public async Task RestartAsync()
    {
        // Raised before waiting on the gate, so listeners learn of the restart even while another
        // start or restart still holds it.
        Restarting?.Invoke();

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Detach before killing, so our own kill does not raise Exited and start a second,
            // recursive restart.
            DetachCrashHandlerLocked();
            KillLocked();
            await SpawnUntilHealthyLocked().ConfigureAwait(false);
            AttachCrashHandlerLocked();
        }
        finally
        {
            _gate.Release();
        }

        Ready?.Invoke();
    }

    private async Task SpawnUntilHealthyLocked()
    {
        for (var attempt = 1; attempt <= _options.SpawnAttempts; attempt++)
        {
            SpawnLocked();

            // A healthy answer alone is not enough, because another process could be serving on
            // the port; our own process must also still be running.
            if (await WaitUntilHealthyAsync(_options.StartupTimeout).ConfigureAwait(false)
                && _process is { HasExited: false })
            {
                return;
            }

            // Each failed attempt is torn down completely, which frees its port and job before the
            // next spawn.
            KillLocked();

            // No delay after the last attempt, since the throw follows immediately.
            if (attempt < _options.SpawnAttempts)
                await Task.Delay(_options.PortReleaseDelay).ConfigureAwait(false);
        }

        // At this point KillLocked has run, so _process and _job are both null.
        throw new InvalidOperationException(
            $"Engine did not become healthy after {_options.SpawnAttempts} attempts.");
    }

    private void SpawnLocked()
    {
        // A fresh kill-on-close job is created for each spawn. Closing its handle in KillLocked or
        // Dispose takes the engine down with it.
        _job = JobObject.CreateKillOnClose();

        var startInfo = new ProcessStartInfo
        {
            FileName = _options.ExecutablePath,
            WorkingDirectory = Path.GetDirectoryName(_options.ExecutablePath)!,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.EnvironmentVariables["ENGINE_HOST"] = _options.Host;
        startInfo.EnvironmentVariables["COMPUTE_LOG_DIR"] = StoragePaths.EngineLogDir;

        var process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException("Failed to start the engine process.");

        _job.AssignProcess(process);
        _process = process;
    }

    private void KillLocked()
    {
        // Terminate the whole job first, then wait up to 3 seconds for the process to exit, so its
        // port is released before anything rebinds it.
        _job?.Terminate();

        var process = _process;
        if (process is not null && !process.HasExited)
        {
            try { process.WaitForExit(3000); }
            catch { /* Already gone or no access; nothing more can be done. */ }
        }

        _process?.Dispose();
        _process = null;
        _job?.Dispose();
        _job = null;
    }

    private async Task<bool> WaitUntilHealthyAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var process = _process;
            // An engine that has already died fails at once instead of waiting out the full
            // timeout.
            if (process is not null && process.HasExited)
                return false;

            try
            {
                // Each probe is bounded by the 2-second client timeout. Because the deadline is
                // only checked between probes, the total wait can overrun by about 2.25 s: with a
                // 10 s timeout, a probe starting at 9.9 s may end at 11.9 s.
                using var response = await _http.GetAsync(_options.HealthUrl).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return true;
            }
            catch
            {
                // Port not listening yet; keep waiting.
            }

            await Task.Delay(250).ConfigureAwait(false);
        }

        return false;
    }

    private void AttachCrashHandlerLocked()
    {
        var process = _process;
        // The flag stops the handler from being subscribed twice to the same process.
        if (process is not null && !_crashHandlerAttached)
        {
            // Exited is never raised unless this is set.
            process.EnableRaisingEvents = true;
            process.Exited += OnProcessExited;
            _crashHandlerAttached = true;
        }
    }

    private void DetachCrashHandlerLocked()
    {
        var process = _process;
        if (process is not null && _crashHandlerAttached)
        {
            process.Exited -= OnProcessExited;
            _crashHandlerAttached = false;
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread when the engine exits and no kill through this class is in
    /// progress, since every kill path detaches this handler first. It is async void, so every
    /// exception must be caught here or it would crash the process.
    /// </summary>
    private async void OnProcessExited(object? sender, EventArgs e)
    {
        if (_disposed)
            return;

        int? code = null;
        // ExitCode throws if the process handle is gone or has already been disposed, so the code
        // is logged as unknown instead.
        try { code = _process?.ExitCode; } catch { /* keep going with an unknown code */ }

        ShellLog.Warn(
            $"Engine exited unexpectedly (exit code {code?.ToString() ?? "unknown"}); restarting. " +
            "See the engine session log for what it was doing.");

        try
        {
            await RestartAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ShellLog.Warn($"Engine restart after an unexpected exit failed: {ex}");
        }
    }

    /// <summary>
    /// The engine's environment and Compute version, or an empty value if it is not responding.
    /// </summary>
    public async Task<EngineHealth> TryGetHealthAsync()
    {
        try
        {
            using var response = await _http.GetAsync(_options.HealthUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return default;

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            return new EngineHealth(
                ReadString(document, "environment"),
                ReadString(document, "compute_version"));
        }
        catch
        {
            // A default value has both fields null, which means the engine did not answer
            // usefully.
            return default;
        }
    }

    /// <summary>
    /// A missing or non-string property yields null rather than throwing.
    /// </summary>
    private static string? ReadString(JsonDocument document, string name) =>
        document.RootElement.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// The collection the engine currently has open — which may be a collection the user chose in
    /// Settings rather than the one WorkerShell was launched with. Holds no path when the engine is not
    /// responding; the caller falls back to its launch-time path.
    /// Framed in <see cref="ActiveCollection"/>.
    /// </summary>
    public async Task<ActiveCollection> TryGetActiveCollectionAsync()
    {
        try
        {
            using var response = await _http.GetAsync(_options.ActiveLocalCollectionUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return default;

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            return ReadActiveCollection(document);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Point the engine's collection at an existing one. The engine reopens its store and hands back
    /// the path it now has open; no path if the engine is not responding or the path is not usable.
    /// Framed in <see cref="ActiveCollection"/>.
    /// </summary>
    public Task<ActiveCollection> TrySetActiveCollectionAsync(string collectionPath) =>
        PostCollectionPathAsync(_options.ActiveLocalCollectionUrl, collectionPath);

    /// <summary>
    /// Point the engine at a collection that has to be created first — a name the user typed has no
    /// path yet, and <see cref="TrySetActiveCollectionAsync"/> would correctly refuse a path that
    /// does not already exist. Framed in <see cref="ActiveCollection"/>.
    /// </summary>
    public Task<ActiveCollection> TryCreateNewCollectionAsync(string collectionPath) =>
        PostCollectionPathAsync(_options.NewLocalCollectionUrl, collectionPath);

    public async Task<ActiveCollection> TryAddLocalAppAsync(string appTitle)
    {
        try
        {
            using var body = new StringContent(
                JsonSerializer.Serialize(new { app_title = appTitle }),
                Encoding.UTF8,
                "application/json");

            using var response = await _http
                .PostAsync(_options.AddLocalAppUrl, body)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return default;

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            return ReadActiveCollection(document);
        }
        catch
        {
            return default;
        }
    }

    private async Task<ActiveCollection> PostCollectionPathAsync(string url, string collectionPath)
    {
        try
        {
            using var body = new StringContent(
                JsonSerializer.Serialize(new { collection_path = collectionPath }),
                Encoding.UTF8,
                "application/json");

            using var response = await _http.PostAsync(url, body).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return default;

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            return ReadActiveCollection(document);
        }
        catch
        {
            return default;
        }
    }

    private static ActiveCollection ReadActiveCollection(JsonDocument document) =>
        new(document.RootElement.TryGetProperty("active_collection_path", out var el) &&
            el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null);

    /// <summary>
    /// The account Compute Go is signed in as, or null when no token is connected. Never throws: a
    /// missing field or a failed read both mean "nothing to show", and manual mode is a valid state.
    /// </summary>
    public async Task<string?> TryGetUserEmailAsync()
    {
        try
        {
            using var response = await _http.GetAsync(_options.WhoAmIUrl).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);

            var root = document.RootElement;
            // Only a JSON literal true counts as signed in. A string "true" or a missing field
            // gives null.
            return root.TryGetProperty("authenticated", out var authenticated) &&
                   authenticated.ValueKind == JsonValueKind.True &&
                   root.TryGetProperty("user_email", out var email) &&
                   email.ValueKind == JsonValueKind.String
                ? email.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    public void Stop()
    {
        // This blocks the calling thread until any restart in progress releases the gate.
        _gate.Wait();
        try
        {
            DetachCrashHandlerLocked();
            KillLocked();
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before Stop so that an Exited event racing the kill returns early instead of
        // starting a restart.
        _disposed = true;

        Stop();
        _http.Dispose();
        // Disposed last, because Stop still needs the gate.
        _gate.Dispose();
    }

    /// <summary>
    /// What the engine reports about itself.
    /// </summary>
    public readonly record struct EngineHealth(string? Environment, string? ComputeVersion);

    /// <summary>
    /// Which collection the engine currently has open.
    /// </summary>
    public readonly record struct ActiveCollection(string? Path);
}
