// Stand-in for Unity's Time and Input, written for this project: the host sets the values each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }

        /// <summary>Stand-in only: one frame of dt seconds passes (the clocks move, input edges clear, due delayed Destroys run).</summary>
        public static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            Input.NextFrame();
            Object.RunDelayedDestroys();
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new();
        private static readonly HashSet<KeyCode> down = new();
        private static readonly HashSet<KeyCode> up = new();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        /// <summary>Stand-in only: the key goes down this frame and stays held.</summary>
        public static void Press(KeyCode key)
        {
            if (held.Add(key)) down.Add(key);
        }

        /// <summary>Stand-in only: the key comes up this frame.</summary>
        public static void Release(KeyCode key)
        {
            if (held.Remove(key)) up.Add(key);
        }

        /// <summary>Stand-in only: a new frame, so this frame's presses and releases are no longer edges.</summary>
        public static void NextFrame()
        {
            down.Clear();
            up.Clear();
        }

        /// <summary>Stand-in only: nothing held.</summary>
        public static void Reset()
        {
            held.Clear();
            NextFrame();
        }
    }
}
