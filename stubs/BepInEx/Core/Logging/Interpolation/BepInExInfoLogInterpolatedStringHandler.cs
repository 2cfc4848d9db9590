// Stand-in for the BepInEx 6 IL2CPP loader, written for this project: BepInEx.Core.Logging.Interpolation.
namespace BepInEx.Core.Logging.Interpolation;

// The plug-ins import this namespace but call nothing in it; this type only makes the namespace exist.
public class BepInExInfoLogInterpolatedStringHandler { }
