// Runs the engine stand-in through EngineProcess: dotnet run -- [collection folder] [app title ...]
using WorkerShell.Engine;

using var engine = new EngineProcess(new EngineOptions
{
    ExecutablePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ComputeEngine.exe" : "ComputeEngine"),
    Host = "127.0.0.1:5170"
});
engine.Restarting += () => Console.WriteLine("engine restarting");
engine.Ready += () => Console.WriteLine("engine ready");

await engine.StartAsync();
var health = await engine.TryGetHealthAsync();
Console.WriteLine($"health: environment {Show(health.Environment)}, compute version {Show(health.ComputeVersion)}");
Console.WriteLine($"open collection: {Show((await engine.TryGetActiveCollectionAsync()).Path)}");

if (args.Length > 0)
{
    var path = Path.GetFullPath(args[0]);
    var opened = Directory.Exists(path)
        ? await engine.TrySetActiveCollectionAsync(path)
        : await engine.TryCreateNewCollectionAsync(path);
    Console.WriteLine($"open {path}: {Show(opened.Path)}");
    foreach (var title in args.Skip(1))
        Console.WriteLine($"add app {title}: {Show((await engine.TryAddLocalAppAsync(title)).Path)}");
}

Console.WriteLine($"signed in as: {Show(await engine.TryGetUserEmailAsync())}");
await engine.RestartAsync();
engine.Stop();
Console.WriteLine("engine stopped");

static string Show(string? answer) => answer ?? "(empty)";
