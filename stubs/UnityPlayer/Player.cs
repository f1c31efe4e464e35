// Stand-in for Unity's player executable (Least Count runs without Unity): boots the game, runs the player loop in real time and reads typed commands (screen, click, rclick, hover, drag, type, key, wait, quit).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityPlayer
{
    /// <summary>The player: Boot, then Step/Wait frames and Run typed commands until HasQuit.</summary>
    public static class Player
    {
        const float Frame = 1f / 60f;

        /// <summary>True once the game called Application.Quit (OnApplicationQuit has been sent).</summary>
        public static bool HasQuit => PlayerLoopHost.HasQuit;

        /// <summary>Starts the game afresh: the flags become the process's command line (as the game reads them
        /// with Environment.GetCommandLineArgs()), the engine is reset, and every [RuntimeInitializeOnLoadMethod]
        /// of the game assembly (default: LeastCount) is called. Returns how many were found.</summary>
        public static int Boot(string[] args, Assembly game = null)
        {
            string exe = Environment.ProcessPath ?? "UnityPlayer";
            typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)
                ?.SetValue(null, new[] { exe }.Concat(args ?? Array.Empty<string>()).ToArray());
            PlayerLoopHost.Reset();
            game ??= Assembly.Load("LeastCount");
            int n = PlayerLoopHost.RunInitializers(game);
            if (n == 0) Console.WriteLine($"No [RuntimeInitializeOnLoadMethod] found in {game.GetName().Name}; running the player loop on an empty scene.");
            return n;
        }

        /// <summary>One frame of dt seconds.</summary>
        public static void Step(float dt = Frame) => PlayerLoopHost.Step(dt);

        /// <summary>Runs `seconds` of game time in 1/60 s frames, without sleeping.</summary>
        public static void Wait(float seconds) => PlayerLoopHost.Wait(seconds);

        /// <summary>Runs one typed command and returns what it printed. Input commands run one frame after.</summary>
        public static string Run(string command)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { Execute((command ?? "").Trim()); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        static void Execute(string line)
        {
            if (line.Length == 0) return;
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line.ToLowerInvariant() : line.Substring(0, sp).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "screen":
                    string s = PlayerLoopHost.ScreenText();
                    Console.Write(s.Length > 0 ? s : "(nothing on screen)\n");
                    return;
                case "click":
                case "rclick":
                case "hover":
                {
                    var e = Find(rest);
                    if (e == null) return;
                    if (verb == "hover") PlayerLoopHost.Hover(e.Object);
                    else PlayerLoopHost.Click(e.Object, verb == "rclick" ? 1 : 0);
                    Console.WriteLine($"{verb} {e.Number}. {e.Name}");
                    break;
                }
                case "drag":
                {
                    var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    var a = parts.Length == 2 ? Find(parts[0]) : null;
                    var b = a != null ? Find(parts[1]) : null;
                    if (parts.Length != 2) Console.WriteLine("usage: drag N M");
                    if (b == null) return;
                    PlayerLoopHost.Drag(a.Object, b.Object);
                    Console.WriteLine($"drag {a.Number}. {a.Name} -> {b.Number}. {b.Name}");
                    break;
                }
                case "type":
                {
                    var parts = rest.Split(' ', 2);
                    var e = Find(parts[0]);
                    var input = e?.Object.GetComponent<InputField>();
                    if (e == null) return;
                    if (input == null) { Console.WriteLine($"{e.Number}. {e.Name} is not an input field"); return; }
                    PlayerLoopHost.Click(e.Object);
                    input.ActivateInputField();
                    input.text = parts.Length > 1 ? parts[1] : "";
                    input.onEndEdit.Invoke(input.text);
                    Console.WriteLine($"typed into {e.Number}. {e.Name}");
                    break;
                }
                case "key":
                {
                    var key = Keyboard.current.Key(rest);
                    if (key == null) { Console.WriteLine($"unknown key '{rest}'"); return; }
                    key.Press();
                    Console.WriteLine("key " + rest.ToLowerInvariant());
                    break;
                }
                case "wait":
                    if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float sec) || sec < 0) { Console.WriteLine("usage: wait SECONDS"); return; }
                    Wait(sec);
                    return;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine($"unknown command '{verb}' (screen, click, rclick, hover, drag, type, key, wait, quit)");
                    return;
            }
            Step(Frame);
        }

        /// <summary>Element N of the screen, or the first whose text is TEXT (exactly, then ignoring case).</summary>
        static PlayerLoopHost.Element Find(string what)
        {
            var all = PlayerLoopHost.Elements();
            PlayerLoopHost.Element e = int.TryParse(what, out int n)
                ? all.FirstOrDefault(x => x.Number == n)
                : all.FirstOrDefault(x => x.Text == what && x.Kind != "text") ?? all.FirstOrDefault(x => x.Text == what)
                  ?? all.FirstOrDefault(x => string.Equals(x.Text, what, StringComparison.OrdinalIgnoreCase));
            if (e == null) Console.WriteLine($"no element '{what}' on screen");
            return e;
        }

        /// <summary>The player executable: real-time loop, commands from standard input between frames.</summary>
        public static int Main(string[] args)
        {
            Boot(args);
            var lines = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                string l;
                try { while ((l = Console.In.ReadLine()) != null) lines.Enqueue(l); } catch (IOException) { }
            }) { IsBackground = true };
            reader.Start();
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!HasQuit)
            {
                while (!HasQuit && lines.TryDequeue(out var line))
                {
                    Console.Write(Run(line));
                    Console.Out.Flush();
                    last = clock.Elapsed.TotalSeconds;
                }
                if (HasQuit) break;
                double now = clock.Elapsed.TotalSeconds;
                Step((float)Math.Min(now - last, 1.0 / 3));
                last = now;
                double spare = Frame - (clock.Elapsed.TotalSeconds - now);
                if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
            }
            return 0;
        }
    }
}
