// Stand-in for Unity's services (Least Count runs without Unity): Time, Application, Debug, PlayerPrefs, JsonUtility, Screen, ScreenCapture and the start-up attribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public static class Time
    {
        static float scale = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>The host's clock: real time when the loop runs in real time, virtual during a `wait`.</summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount => PlayerLoopHost.FrameCount;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * scale; time += deltaTime;
        }

        internal static void Reset() { scale = 1f; deltaTime = unscaledDeltaTime = time = unscaledTime = 0f; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Logged(string msg, string trace, LogType type) => logMessageReceived?.Invoke(msg, trace, type);

        /// <summary>
        /// Fixed values in this stub; Unity reads them from the project's player settings.
        /// </summary>
        public static string companyName => "Bizarre Lounge";
        public static string productName => "Least Count";
        public static string version => "1.0";
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Unity's Linux layout: ~/.config/unity3d/company/product, unless a test points it elsewhere.</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = PlayerLoopHost.PersistentDataPath ?? Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                {
                    string cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrEmpty(cfg)) cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                    p = Path.Combine(cfg, "unity3d", companyName, productName);
                }
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");
        /// <summary>
        /// Only prints the address to standard output instead of opening it, as Unity does.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
        public static void Quit() => PlayerLoopHost.RequestQuit();
        /// <summary>
        /// The exit code is dropped in this stub; Unity passes it to the process on exit on
        /// platforms that support it.
        /// </summary>
        public static void Quit(int exitCode) => PlayerLoopHost.RequestQuit();
    }

    public static class Debug
    {
        static void Write(string prefix, object message, LogType type, string trace = "")
        {
            string s = message?.ToString() ?? "Null";
            Console.Error.WriteLine(prefix + s);
            Application.Logged(s, trace, type);
        }
        public static void Log(object message) => Write("", message, LogType.Log);
        public static void LogWarning(object message) => Write("Warning: ", message, LogType.Warning);
        public static void LogError(object message) => Write("Error: ", message, LogType.Error);
        public static void LogException(Exception e) => Write("Exception: ", e.GetType().Name + ": " + e.Message, LogType.Exception, e.StackTrace ?? "");
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
    }

    /// <summary>Kept as a JSON file "prefs.json" in persistentDataPath.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string File => Path.Combine(Application.persistentDataPath, "prefs.json");

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                try { values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)); } catch { }
                return values ??= new();
            }
        }

        internal static void Reload() => values = null;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetFloat(string key, float value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetString(string key, string value) => Values[key] = JsonSerializer.SerializeToElement(value ?? "");
        public static void Save() { if (values != null) System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values)); }
    }

    /// <summary>Unity's rules: public instance fields of [Serializable] classes, lists and arrays; no properties.</summary>
    public static class JsonUtility
    {
        static JsonSerializerOptions Options(bool pretty) => new()
        {
            IncludeFields = true, IgnoreReadOnlyFields = true, WriteIndented = pretty,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityRules } },
        };
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);

        static void UnityRules(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var p = info.Properties[i];
                if (p.AttributeProvider is not FieldInfo f || f.IsDefined(typeof(NonSerializedAttribute)) || !Serializable(f.FieldType))
                    info.Properties.RemoveAt(i);
                else if (f.FieldType == typeof(string)) { var get = p.Get; p.Get = o => get(o) ?? ""; }
            }
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Namespace == "UnityEngine") return true;
            if (typeof(IEnumerable).IsAssignableFrom(t) || t.IsGenericType && !t.IsValueType) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonSerializer.Deserialize(json, type, compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 at 96 dpi here, whatever the display is; Unity reports the current
        /// resolution and the device's dpi.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static string deviceModel => "headless";
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    /// <summary>
    /// Kept in memory only; Unity's property reads and writes the operating system clipboard.
    /// </summary>
    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank PNG of the screen's size at path and the `screen` text at path + ".txt".</summary>
        public static void CaptureScreenshot(string filename)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            int w = Screen.width, h = Screen.height;
            var raw = new byte[h * (1 + w * 3)];
            using var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, w); BE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 2;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            File.WriteAllBytes(filename, png.ToArray());
            File.WriteAllText(filename + ".txt", PlayerLoopHost.ScreenText());
        }

        static void BE(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; BE(head, 0, data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            var tail = new byte[4]; BE(tail, 0, (int)~crc);
            s.Write(head, 0, 4); s.Write(body); s.Write(tail);
        }
    }
}
