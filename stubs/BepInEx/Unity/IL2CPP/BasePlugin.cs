// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: the plug-in base class.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

/// <summary>
/// Base of an IL2CPP plug-in. The constructor reads the class's [BepInPlugin] attribute and makes
/// the plug-in's log source (named after its Name) and its config file (Paths.ConfigPath/GUID.cfg).
/// The host constructs the plug-in, then calls Load().
/// </summary>
public abstract class BasePlugin
{
    protected BasePlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
        Log = new ManualLogSource(info?.Name ?? GetType().Name);
        if (Paths.ConfigPath == null)
            throw new InvalidOperationException("BepInEx.Paths.ConfigPath (or BepInExRootPath) must be set before a plug-in is constructed.");
        string guid = info?.GUID ?? GetType().FullName;
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();
}
