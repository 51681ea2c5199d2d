using System;
using System.IO;

namespace WorkerShell;

/// <summary>Where WorkerShell keeps its files, under the user's local application data folder.</summary>
public static class StoragePaths
{
    public static string EngineLogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WorkerShell", "logs", "engine");
}
