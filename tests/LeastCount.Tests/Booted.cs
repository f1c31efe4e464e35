using System;
using System.IO;
using System.Linq;
using LeastCount.Core;
using LeastCount.View;
using UnityEngine;
using Player = UnityPlayer.Player;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeastCount.Tests
{
    /// <summary>The game booted as the player stand-in boots it (Bootstrap, the player loop), with its data in a fresh folder;
    /// driven by the player's typed commands.</summary>
    public abstract class Booted
    {
        protected string DataPath;

        protected void Boot(params string[] args)
        {
            // The ??= keeps the same folder when one test boots more than once.
            DataPath ??= Path.Combine(Path.GetTempPath(), "lc-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            PlayerLoopHost.PersistentDataPath = DataPath;
            if (!args.Contains("-server")) args = args.Concat(new[] { "-server", "" }).ToArray();   // never the default server
            // Exactly one initializer must be found in the game assembly.
            Assert.Equal(1, Player.Boot(args));
            // Two seconds of game time pass before the test's first command.
            Player.Wait(2f);
        }

        protected static string Screen() => Player.Run("screen");
        protected static bool OnScreen(string text) => PlayerLoopHost.Elements().Any(e => e.Text == text);

        /// <summary>Clicks the element whose text is `text` (or number) and lets `seconds` of game time pass.</summary>
        protected static void Click(string text, float seconds = 1f)
        {
            // Run echoes "click N. name" only when the element was found.
            Assert.StartsWith("click", Player.Run("click " + text));
            Player.Wait(seconds);
        }

        /// <summary>The first button whose label starts with `label`, and a press of it.</summary>
        protected static PlayerLoopHost.Element Button(string label) =>
            PlayerLoopHost.Elements().First(e => e.Kind == "button" && e.Text.StartsWith(label));
        protected static void Press(string label, float seconds = 1f) => Click(Button(label).Number.ToString(), seconds);

        /// <summary>
        /// Looked up on each use, because every Boot builds the scene anew.
        /// </summary>
        protected static GameController Controller => UnityEngine.Object.FindAnyObjectByType<GameController>();
        protected static Game G => Controller.CurrentGame;
    }
}
