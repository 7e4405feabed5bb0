// Stand-in for the Unity engine: application, screen, time, log, player prefs and value types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, WP8Player }

    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        /// <summary>
        /// Settable here and WindowsPlayer unless set, unlike Unity, where platform is read-only
        /// and reports the running platform.
        /// </summary>
        public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
        public static string dataPath;
        public static string streamingAssetsPath;
        public static string persistentDataPath;
        /// <summary>
        /// Always LAN here unless set; Unity reports the device's actual connection.
        /// </summary>
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static bool isMobilePlatform
        {
            get { return platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.WP8Player; }
        }

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            PlayerLoop.quit = true;
        }
    }

    public static class Screen
    {
        public static bool fullScreen;
        public static int sleepTimeout;
        public static int width = 1280;
        public static int height = 720;
        public static float dpi = 320f;

        public static Resolution currentResolution
        {
            get { Resolution r = new Resolution(); r.width = width; r.height = height; return r; }
        }

        /// <summary>
        /// Takes effect at once here; in Unity the switch happens when the current frame finishes.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return Environment.MachineName; } }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
    }

    public struct LayerMask
    {
        // Unity's built-in layers.
        public static int NameToLayer(string layerName)
        {
            // Layers added in the project give -1 here, while Unity returns their index.
            return Array.IndexOf(new string[] { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" }, layerName);
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    // Kept in a file beside persistentDataPath (the client deletes that folder), across runs.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string file;

        static Dictionary<string, string> Values
        {
            get
            {
                string path = Application.persistentDataPath.TrimEnd('/', '\\') + ".playerprefs";
                if (path != file)
                {
                    file = path;
                    values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
                }
                return values;
            }
        }

        static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(values));
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static int GetInt(string key, int defaultValue = 0)
        {
            string v;
            int i;
            return Values.TryGetValue(key, out v) && int.TryParse(v, out i) ? i : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            string v;
            return Values.TryGetValue(key, out v) ? v : defaultValue;
        }

        /// <summary>
        /// Each set writes the file at once here, while Unity writes player prefs to disk only on
        /// Save or quit.
        /// </summary>
        public static void SetInt(string key, int value) { Values[key] = value.ToString(); Save(); }
        public static void SetString(string key, string value) { Values[key] = value; Save(); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) Save(); }
    }
}
