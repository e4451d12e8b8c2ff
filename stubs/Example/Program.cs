// The example: it does the Unity player's part and no more. It loads the scene, runs the frame loop
// until the app quits, shows the open screen as text whenever it changes, and takes the user's input
// from standard input, one command a line (a TARGET is an element's name or its line number on the screen):
//   click TARGET | rclick TARGET | type TARGET TEXT | key KEYCODE [MODIFIERS] | hover TARGET
//   | drag FROM TO | focus on|off | show | quit
// Settings: ZENNELOR_BASE_URL (the backend, default http://127.0.0.1:8000), ZENNELOR_RELEASE_SIGNING_KEY (the
// update-signing key's PEM file) and the Unity stand-in's (ZENNELOR_DATA_DIR, ...). Command-line arguments
// reach the app as they would in a player (--token T).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;

namespace ZenneLor.Example
{
    public static class Program
    {
        public static int Main()
        {
            string root = RepositoryRoot();
            Player.Install();
            var scene = ExampleScene.Load(root,
                Environment.GetEnvironmentVariable("ZENNELOR_BASE_URL") ?? "http://127.0.0.1:8000");

            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) input.Add(line);
                input.Add("quit");
            }) { IsBackground = true }.Start();

            string shown = null;
            while (!Player.IsQuitting)
            {
                Player.Frame(1f / 60f);
                string screen = ScreenText.Describe(scene.Root);
                if (screen != shown)
                {
                    shown = screen;
                    Console.WriteLine("----\n" + screen);
                }
                if (input.TryTake(out string command, 16))
                {
                    Run(scene, command, ref shown);
                }
            }
            Player.Frame(1f / 60f);
            return 0;
        }

        private static void Run(ExampleScene scene, string command, ref string shown)
        {
            string verb = command.Trim().Split(' ')[0];
            if (verb == "quit") Application.Quit();
            else if (verb == "show") shown = null;
            else if (!Run(scene.Root, command)) Console.WriteLine($"? {command}");
        }

        /// <summary>Gives the screen one of the user's commands (those that act on it); false when it acts on nothing.</summary>
        public static bool Run(VisualElement root, string command)
        {
            string[] parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length > 0 ? parts[0] : "";
            string target = parts.Length > 1 ? parts[1] : null;
            string rest = parts.Length > 2 ? parts[2] : null;
            switch (verb)
            {
                case "click" when rest == null && target != null: return ScreenText.Click(root, target);
                case "rclick" when rest == null && target != null: return ScreenText.Click(root, target, 1);
                case "type" when target != null: return ScreenText.Type(root, target, rest ?? "");
                case "hover" when rest == null && target != null: return ScreenText.Hover(root, target);
                case "drag" when rest != null: return ScreenText.Drag(root, target, rest);
                case "key" when Enum.TryParse(target, true, out KeyCode key):
                    EventModifiers modifiers = EventModifiers.None;
                    if (rest != null && !Enum.TryParse(rest, true, out modifiers)) return false;
                    ScreenText.PressKey(root, key, modifiers);
                    return true;
                case "focus" when rest == null && target is "on" or "off":
                    Player.SetFocus(target == "on");
                    return true;
                default:
                    return verb == "";
            }
        }

        private static string RepositoryRoot()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "ZenneLor.sln"))) return dir.FullName;
            }
            return Directory.GetCurrentDirectory();
        }
    }
}
