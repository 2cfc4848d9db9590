// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: the loader's folders.
using System.IO;

namespace BepInEx;

/// <summary>The loader's folders. Whoever hosts the plug-ins sets them before constructing one.</summary>
public static class Paths
{
    private static string configPath;

    /// <summary>The game's BepInEx folder (LogOutput.log and backups go here). Null: no log file.</summary>
    public static string BepInExRootPath { get; set; }

    /// <summary>The folder of the .cfg files. Unset, it is BepInExRootPath/config.</summary>
    public static string ConfigPath
    {
        get => configPath ?? (BepInExRootPath == null ? null : Path.Combine(BepInExRootPath, "config"));
        set => configPath = value;
    }
}
