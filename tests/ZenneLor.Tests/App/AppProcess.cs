using System.Diagnostics;
using System.Text;
using Xunit;

namespace ZenneLor.Tests.App;

// The program started the way the example starts it (stubs/Example, a child process), against a backend
// stand-in; it reads the screens the example prints and sends it the example's commands.
public sealed class AppProcess : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _block = new();
    readonly object _lock = new();
    string _screen = "";

    public AppProcess(string baseUrl, string dataDir = null, params string[] args)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("zennelor-app-").FullName;
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        string dll = Path.Combine(bin.FullName, "../../../../../stubs/Example/bin", bin.Parent.Name, bin.Name, "ZenneLor.Example.dll");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            Environment = { ["ZENNELOR_BASE_URL"] = baseUrl, ["ZENNELOR_DATA_DIR"] = DataDir },
        };
        start.ArgumentList.Add(Path.GetFullPath(dll));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => Read(e.Data);
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lock) Log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string DataDir { get; }

    // What the program logged (standard error).
    public StringBuilder Log { get; } = new();

    public string Screen { get { lock (_lock) return _screen; } }

    // Waits until the shown screen holds every one of the texts.
    public string WaitFor(params string[] texts)
    {
        var clock = Stopwatch.StartNew();
        while (!texts.All(Screen.Contains))
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30),
                $"Waited for {string.Join(", ", texts)}; the screen shows:\n{Screen}\nLog:\n{Log}");
            Thread.Sleep(20);
        }
        return Screen;
    }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    // Quits as a user would and waits for the program to end.
    public void Quit()
    {
        if (_process.HasExited) return;
        Send("quit");
        Assert.True(_process.WaitForExit(30000), "The program did not quit.");
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
    }

    void Read(string line)
    {
        if (line == null) return;
        lock (_lock)
        {
            if (line == "----")
            {
                _block.Clear();
                return;
            }
            _block.AppendLine(line);
            _screen = _block.ToString();
        }
    }
}
