// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: the plug-in attribute.
using System;

namespace BepInEx;

/// <summary>Marks a plug-in class with its GUID, display name and version.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = Version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}
