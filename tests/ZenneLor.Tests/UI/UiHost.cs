/*
 * Template loads a UXML file by a path taken from the folder holding ZenneLor.sln, which is found
 * by walking up from the test binaries. Attach puts an element under the root of a UIDocument on a
 * new GameObject, so each element sits on a panel of its own.
 */
using UnityEngine.UIElements;

namespace ZenneLor.Tests.UI;

// Loads the project's own templates and puts elements on a UIDocument's panel, as the app does.
static class UiHost
{
    static readonly string RepoRoot = FindRepoRoot();

    public static VisualTreeAsset Template(string relativePath) =>
        VisualTreeAsset.FromFile(Path.Combine(RepoRoot, relativePath));

    public static T Attach<T>(T element) where T : VisualElement
    {
        var document = new UnityEngine.GameObject("ui").AddComponent<UIDocument>();
        document.rootVisualElement.Add(element);
        return element;
    }

    static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenneLor.sln")))
        {
            // Reaching the top of the file system without finding the solution file throws instead
            // of looping.
            dir = dir.Parent ?? throw new DirectoryNotFoundException("ZenneLor.sln not found above the test assembly.");
        }
        return dir.FullName;
    }
}
