// Stand-in for the game's classes, written for this project: its sounds and effects (nothing plays or renders).
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

/// <summary>Plays the game's sound effects; keeps every clip it was asked to play.</summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;
    public List<AudioClip> played = new();

    public void PlaySfx(AudioClip clip)
    {
        if (clip != null) played.Add(clip);
    }
}

/// <summary>The game's shared effect prefabs.</summary>
public class EffectManager : MonoBehaviour
{
    public static EffectManager Instance;
    public AttackHit attackHit;
    public GameObject zapEffect;
    public GameObject gloveLightning;
    public GameObject electricPlugFx;
}

/// <summary>An enemy-hit effect (with its damage zone in the game).</summary>
public class AttackHit : MonoBehaviour { }

/// <summary>The difficulty shrine: its activation burst and its idle glow.</summary>
public class InteractableShrineCursed : MonoBehaviour
{
    public GameObject impactFx;
    public GameObject constantFx;
}

/// <summary>Plays one of its clips at random.</summary>
public class RandomSfx : MonoBehaviour
{
    public Il2CppReferenceArray<AudioClip> sounds;
}

public class BossPylon : MonoBehaviour
{
    public AudioSource audioLoop;
}

public class BossLamp : MonoBehaviour
{
    public AudioSource audioLoop;
}

/// <summary>The portal the player arrives through at a stage's start.</summary>
public class SpawnPlayerPortal : MonoBehaviour
{
    public AudioSource audioOpen;
    public AudioSource audioLoop;
    public AudioSource audioPassing;
    public AudioSource audioClose;
}

/// <summary>The player's own effects.</summary>
public class PlayerFx : MonoBehaviour
{
    /// <summary>The jump dust cloud prefab.</summary>
    public GameObject jumpFx;
}

namespace Inventory__Items__Pickups.Pickups
{
    /// <summary>How XP gems look.</summary>
    public class XpVisuals : MonoBehaviour
    {
        public Color c_low = new(0.3f, 0.6f, 1f, 1f);
    }
}
