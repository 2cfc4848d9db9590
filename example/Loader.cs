/*
 * Resolves the given directory to an absolute path, points BepInEx's root and config paths beneath
 * it and creates the config folder before any plug-in is constructed and loaded.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace Example;

/// <summary>The loader's part: the paths under DIR/BepInEx, then each plug-in class constructed and loaded.</summary>
public static class Loader
{
    public static readonly Assembly[] PluginAssemblies = { typeof(MoreSlots.Plugin).Assembly, typeof(MorePots.Plugin).Assembly };

    public static void LoadPlugins(string dir)
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(dir), "BepInEx");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // Only types that carry BepInPlugin and derive from BasePlugin are built, and each needs a
        // parameterless constructor for Activator.
        foreach (Assembly assembly in PluginAssemblies)
            foreach (Type type in assembly.GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(type))
                    ((BasePlugin)Activator.CreateInstance(type)).Load();
    }
}
