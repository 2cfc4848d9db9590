// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: BepInEx.Unity.IL2CPP.Utils.
namespace BepInEx.Unity.IL2CPP.Utils;

// The plug-ins import this namespace but call nothing in it; this type only makes the namespace exist.
public static class MonoBehaviourExtensions { }
