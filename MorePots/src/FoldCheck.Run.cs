using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MorePots;

internal static partial class FoldCheck
{
    /// <summary>
    /// Groups every method Harmony has patched in the process by its native code address. Methods
    /// that share one address were folded into one function by the game's build, so a patch on one
    /// of them runs for all of them. An unknown address (zero) is skipped.
    /// </summary>
    internal static void Run()
    {
        int methods = 0, withAddress = 0, shared = 0;
        var byAddress = new Dictionary<nint, List<MethodBase>>();
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
        {
            methods++;
            nint address = NativeAddress(method);
            if (address == 0) continue;
            withAddress++;
            if (!byAddress.TryGetValue(address, out List<MethodBase> group)) byAddress[address] = group = new List<MethodBase>();
            group.Add(method);
        }

        foreach (List<MethodBase> group in byAddress.Values.Where(g => g.Count > 1))
        {
            shared++;
            Plugin.Log.LogWarning($"Fold check: {string.Join(", ", group.Select(m => m.DeclaringType?.Name + "." + m.Name))} share one native function, so a patch on one runs for all of them.");
        }
        Plugin.Log.LogInfo($"Fold check: {methods} patched methods checked, {withAddress} with a native address, {shared} shared group(s).");
    }
}
