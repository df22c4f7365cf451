// Loads the mod once per test process through the loader stand-in and drives the stand-in game
// with its typed commands; what the game and the mod print is collected for the tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Il2Cpp;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FunctionalShotgun.Tests {
    static class Harness {
        static Game _game;
        static readonly StringWriter _out = new StringWriter();
        static readonly List<Action> _undo = new List<Action>();
        public static string StartLog { get; private set; }

        public static Game Game {
            get {
                if (_game != null) return _game;
                Directory.CreateDirectory("UserData");
                File.WriteAllText("UserData/MelonPreferences.cfg", "[FunctionalShotgun]\nShakeDegrees = 2.5\n");
                File.Delete("UserData/FunctionalShotgun_shells.txt");
                Console.SetOut(_out);
                _game = new Game();
                StartLog = Out();
                return _game;
            }
        }

        // A new scene as host, with the settings and the F3 menu's switches as they were at start
        // and no pocket shells.
        public static Scene Fresh() {
            var g = Game;
            foreach (var u in _undo) u();
            _undo.Clear();
            g.Scene = Scene.Build();
            InstanceFinder.IsServerStarted = true;
            if (!Run("status").Contains("box: Functional Shotgun")) Run("key F3");
            string gui = Run("status").Split('\n').First(l => l.StartsWith("gui:"));
            foreach (var line in gui.Split(" | ").Where(l => l.StartsWith("toggle [x]")))
                Run("click " + line.Substring("toggle [x] ".Length));
            Run("key F3", "newgame", "wait 1");                   // what the last test started has run out
            Out();
            return g.Scene;
        }

        public static void Set<T>(string key, T value) {
            var e = MelonPreferences.GetEntry<T>("FunctionalShotgun", key);
            T old = e.Value;
            e.Value = value;
            _undo.Add(() => e.Value = old);
        }

        public static string Run(params string[] commands) {
            foreach (var c in commands) Game.Run(c);
            return Out();
        }

        // cases of shells from the supplier, into the pocket
        public static string BuyShells(int cases) {
            string output = Run("wait 2");
            for (int i = 0; i < cases; i++) output += Run("buy shotgun ammo", "wait 0.5");
            return output;
        }

        public static string Out() {
            string s = _out.ToString();
            _out.GetStringBuilder().Clear();
            return s;
        }

        // the line of `status` that starts with this word
        public static string Status(string start) => Run("status").Split('\n').First(l => l.TrimStart().StartsWith(start)).Trim();

        public static int Count(string text, string part) {
            int n = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
            return n;
        }

        // the game started as a player starts it, in its own folder, fed these commands
        public static string Play(string folder, string commands) {
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll")) {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            p.StandardInput.Write(commands);
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }
    }
}
