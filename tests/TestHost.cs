using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Both plug-ins loaded once for the whole run, the way the example loads them, into a fresh
/// folder; then the game's start (data load and main menu). The game's state is global, so tests
/// run one at a time and set up what they read.
/// </summary>
public static class TestHost
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "mods-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly MainMenu Menu;

    static TestHost()
    {
        Example.Loader.LoadPlugins(Dir);
        Application.persistentDataPath = Dir;
        Menu = Example.Program.StartGame();
    }

    /// <summary>Makes sure the plug-ins are loaded and the game started.</summary>
    public static void Start() => _ = Menu;

    /// <summary>The number of log lines so far, to read what a step logs with <see cref="LogSince"/>.</summary>
    public static int LogMark()
    {
        Start();
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Count;
    }

    public static List<string> LogSince(int mark)
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Skip(mark).ToList();
    }

    public static List<string> Log()
    {
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.ToList();
    }

    public static string ConfigFile(string name) => Path.Combine(BepInEx.Paths.ConfigPath, name);
}
