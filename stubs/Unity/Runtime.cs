// Stand-in for Unity's UnityEngine.Time, Input and Debug (not the engine): clocks and keys the example sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }

        /// <summary>Stand-in: lets game time pass (every clock moves by the given seconds, as one frame).</summary>
        public static void Advance(float seconds)
        {
            time += seconds;
            unscaledTime += seconds;
            realtimeSinceStartupAsDouble += seconds;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new();
        static readonly HashSet<KeyCode> down = new();

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>Stand-in: the keys go down together and are held for the current frame only.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
            {
                held.Add(key);
                down.Add(key);
            }
        }

        /// <summary>Stand-in: the frame is over, pressed keys are released.</summary>
        public static void EndFrame()
        {
            held.Clear();
            down.Clear();
        }
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => System.Console.Error.WriteLine(exception);
    }
}
