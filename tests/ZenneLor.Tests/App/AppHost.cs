using System.Diagnostics;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using UnityEngine.UIElements.StandIn;
using VelvoVo.ZenneLor.UI.Navigation;
using Xunit;
using ZenneLor.Example;

namespace ZenneLor.Tests.App;

// The program in this process, started from the example's scene with a fresh data folder, the frame loop
// pumped by the test. A user's clicks and typing go through the example's ScreenText, as its commands do.
public sealed class AppHost : IDisposable
{
    public AppHost(string baseUrl, string dataDir = null)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("zennelor-app-").FullName;
        Environment.SetEnvironmentVariable("ZENNELOR_DATA_DIR", DataDir);
        Player.Restart();
        Scene = ExampleScene.Load(RepositoryRoot, baseUrl);
    }

    public static string RepositoryRoot { get; } = FindRoot();

    public string DataDir { get; }

    public ExampleScene Scene { get; }

    public VisualElement Root => Scene.Root;

    public string Screen => ScreenText.Describe(Root);

    // Runs frames until the shown screen holds every one of the texts.
    public string WaitFor(params string[] texts)
    {
        Until(() => texts.All(Screen.Contains), () => $"{string.Join(", ", texts)}; the screen shows:\n{Screen}");
        return Screen;
    }

    public void Until(Func<bool> done, Func<string> what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "Waited for " + what());
            Frames(1);
            Thread.Sleep(1);
        }
    }

    public void Frames(int count) => Frames(count, 1f / 60f);

    // Frames of a given length in seconds: the time the program's per-frame work (Time.unscaledDeltaTime) sees pass.
    public void Frames(int count, float seconds)
    {
        for (int i = 0; i < count; i++) Player.Frame(seconds);
    }

    // One of the example's commands, as the user types it at its prompt (README: Start).
    public void Do(string command)
    {
        Assert.True(Program.Run(Root, command), $"'{command}' acts on nothing shown:\n{Screen}");
        Frames(1);
    }

    // The number of the screen's line that shows the element: what the user names it by when it has no name.
    public int Line(VisualElement element)
    {
        int line = ScreenText.Lines(Root).IndexOf(element) + 1;
        Assert.True(line > 0, $"Not on the screen:\n{Screen}");
        return line;
    }

    public void Click(string name) => Do("click " + name);

    public void Type(string name, string text) => Do($"type {name} {text}");

    public void Press(VisualElement element) => Do($"click {Line(element)}");

    public void RightClick(VisualElement element) => Do($"rclick {Line(element)}");

    public void Type(VisualElement field, string text) => Do($"type {Line(field)} {text}");

    public void Key(KeyCode key, EventModifiers modifiers = EventModifiers.None) =>
        Do(modifiers == EventModifiers.None ? $"key {key}" : $"key {key} {modifiers}");

    public void Hover(VisualElement element) => Do($"hover {Line(element)}");

    public void Drag(VisualElement from, VisualElement to) => Do($"drag {Line(from)} {Line(to)}");

    // The first shown text (a label, a button's caption) that reads so.
    public TextElement Text(string text) => ScreenText.Lines(Root).OfType<TextElement>().FirstOrDefault(e => e.text == text);

    // A press on the first shown text that reads so.
    public void ClickText(string text)
    {
        TextElement shown = Text(text);
        Assert.True(shown != null, $"No \"{text}\" shown:\n{Screen}");
        Press(shown);
    }

    // Opens a screen on the program's own router, as its routes do; for screens behind the product-key gate.
    public void Show(ScreenId screen)
    {
        Router.Show(screen);
        Frames(2);
    }

    ScreenRouter Router => Find<ScreenRouter>(Root) ?? throw new InvalidOperationException("No router is reachable from the UI.");

    // The first object of type T reachable from the UI's callbacks (views, presenters and what they hold).
    static T Find<T>(object start) where T : class
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<object>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            object next = queue.Dequeue();
            if (next == null || next is string || next.GetType().IsPrimitive || !seen.Add(next)) continue;
            if (next is T found) return found;
            if (next is Delegate d)
            {
                foreach (Delegate each in d.GetInvocationList()) queue.Enqueue(each.Target);
                continue;
            }
            if (next is System.Collections.IEnumerable items and not UnityEngine.Object)
            {
                foreach (object item in items) queue.Enqueue(item);
            }
            for (Type type = next.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.FieldType.IsValueType || field.FieldType.IsGenericType) queue.Enqueue(field.GetValue(next));
                }
            }
        }
        return null;
    }

    public void Dispose()
    {
        Application.Quit();
        Player.Frame(1f / 60f);
    }

    static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "ZenneLor.sln"))) return dir.FullName;
        }
        throw new InvalidOperationException("ZenneLor.sln not found above the test folder.");
    }
}
