using System;
using System.IO;

namespace WorkerShell;

/// <summary>The shell's own log, shell.log beside the engine logs. Safe to call from any thread.</summary>
public static class ShellLog
{
    private static readonly object Lock = new();

    public static void Warn(string message)
    {
        var dir = Path.GetDirectoryName(StoragePaths.EngineLogDir)!;
        lock (Lock)
        {
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "shell.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} WARN {message}{Environment.NewLine}");
        }
    }
}
