using UnityEngine;

namespace MorePots;

/// <summary>
/// Copies UI objects. A copy can have its localization components removed,
/// so they do not overwrite the copy's own content.
/// </summary>
static class UiClone
{
    /// <summary>
    /// Clone `template` under `parent`, optionally stripping its "*Locali*"
    /// components, and rename it. The copy is made under an inactive holder,
    /// so the stripping happens before the copy's scripts wake up.
    /// </summary>
    internal static GameObject Clone(GameObject template, Transform parent,
                                     string name, bool stripLocalization)
    {
        var holder = new GameObject("Mod_CloneHolder");
        // The holder is inactive, so the copy's Awake and OnEnable do not run while components are
        // stripped.
        holder.SetActive(false);
        var clone = Object.Instantiate(template, holder.transform, false);
        clone.name = name;
        if (stripLocalization)
        {
            foreach (var component in
                     clone.GetComponentsInChildren<Component>(true))
            {
                // This matches any Il2Cpp type name containing "Locali".
                if (component != null &&
                    component.GetIl2CppType().Name.Contains("Locali"))
                {
                    // DestroyImmediate removes the component before the copy becomes active under
                    // its real parent.
                    Object.DestroyImmediate(component);
                }
            }
        }
        clone.transform.SetParent(parent, false);
        // The holder is empty after the reparent.
        Object.Destroy(holder);
        return clone;
    }
}
