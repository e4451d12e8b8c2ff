// The example: it does the Unity player's part and no more. It loads the scene, runs the frame loop
// until the app quits, shows the open screen as text whenever it changes, and takes the user's input
// from standard input, one command a line:
//   click NAME | type NAME TEXT | key KEYCODE | show | quit
// Settings: ZENNELOR_BASE_URL (the backend, default http://127.0.0.1:8000), ZENNELOR_RELEASE_SIGNING_KEY (the
// update-signing key's PEM file) and the Unity stand-in's (ZENNELOR_DATA_DIR, ...). Command-line arguments
// reach the app as they would in a player (--token T).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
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
            string[] parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length > 0 ? parts[0] : "";
            bool done = true;
            if (verb == "quit") Application.Quit();
            else if (verb == "show") shown = null;
            else if (verb == "click" && parts.Length == 2) done = ScreenText.Click(scene.Root, parts[1]);
            else if (verb == "type" && parts.Length >= 2) done = ScreenText.Type(scene.Root, parts[1], parts.Length > 2 ? parts[2] : "");
            else if (verb == "key" && parts.Length == 2 && Enum.TryParse(parts[1], true, out KeyCode key)) ScreenText.PressKey(scene.Root, key);
            else done = verb == "";
            if (!done) Console.WriteLine($"? {command}");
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
