// Plain stand-in for the Unity engine (time, log, application, layers, random, keys), written from this project's calls.
// Time is driven by the host (set the values or call Time.Advance); Debug writes to the console.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static double s_Time;
        private static double s_UnscaledTime;
        private static double? s_Realtime;

        public static float time { get => (float)s_Time; set => timeAsDouble = value; }
        public static double timeAsDouble
        {
            get => s_Time;
            set { s_Time = value; OnTimeChanged(); }
        }
        public static float unscaledTime { get => (float)s_UnscaledTime; set => unscaledTimeAsDouble = value; }
        public static double unscaledTimeAsDouble { get => s_UnscaledTime; set => s_UnscaledTime = value; }
        public static float deltaTime { get; set; } = 0.02f;
        public static float unscaledDeltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; set; }

        // Wall-clock seconds since start, unless the host has set a value.
        public static float realtimeSinceStartup { get => (float)realtimeSinceStartupAsDouble; set => s_Realtime = value; }
        public static double realtimeSinceStartupAsDouble
        {
            get => s_Realtime ?? s_Clock.Elapsed.TotalSeconds;
            set => s_Realtime = value;
        }

        // One host frame: moves the clocks on by dt seconds and counts the frame.
        public static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            unscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            frameCount++;
            if (s_Realtime.HasValue) s_Realtime += dt;
            timeAsDouble = s_Time + dt * timeScale;
        }

        private static void OnTimeChanged() => Object.RunPendingDestroys();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {

        private static void Write(LogType type, object message)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            Console.Out.WriteLine(prefix + (message ?? "Null"));
        }

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped. Unity uses it only to point the editor at that object, so
        /// the printed text is the same either way.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);

    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        public static bool isPlaying { get; set; } = true;
        public static bool isFocused { get; set; } = true;
        public static string version { get; set; } = "0.0.0";

        /// <summary>
        /// This gives a player value, never an editor one, chosen only by the host operating
        /// system. Unity reports an editor platform when it runs inside the editor.
        /// </summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        // No browser here: the request is written to the log.
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);
    }

    public struct LayerMask
    {
        private int m_Mask;

        // The engine's built-in layers, then the game's own layers (the names this project's calls use) from 8 on.
        private static readonly string[] s_Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_trigger", "character_noenv",
            "static_solid", "vehicle", "blocker", "WaterVolume", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
                if (s_Names[i] == layerName && !string.IsNullOrEmpty(layerName)) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }

    // The engine's global random stream (xorshift128), with a state that can be saved and restored.
    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State s_State = Seed(Environment.TickCount);

        public static State state { get => s_State; set => s_State = value; }

        public static void InitState(int seed) => s_State = Seed(seed);

        private static State Seed(int seed)
        {
            var st = new State { s0 = (uint)seed };
            st.s1 = st.s0 * 1812433253u + 1u;
            st.s2 = st.s1 * 1812433253u + 1u;
            st.s3 = st.s2 * 1812433253u + 1u;
            return st;
        }

        private static uint Next()
        {
            uint t = s_State.s0 ^ (s_State.s0 << 11);
            s_State.s0 = s_State.s1;
            s_State.s1 = s_State.s2;
            s_State.s2 = s_State.s3;
            s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t ^ (t >> 8);
            return s_State.s3;
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Minus = 45,
        Equals = 61,
        // The letters.
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        F7 = 288,
        F8 = 289,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        AltGr = 313,
        Mouse0 = 323,
    }
}
