using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Spectre.Console;
using Spectre.Console.Rendering;
using Spectre.Console.Testing;
using Xunit;

// The commands write to the global AnsiConsole and read HOME: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The system stand-in on a free loopback port, with the sample state in a new folder that is also
/// HOME, and the client configured for it through its own config command.
/// </summary>
public sealed class StandIn : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("pvblocks-").FullName;
    public int Port { get; } = FreePort();
    public string Host => $"127.0.0.1:{Port}";
    private readonly StringBuilder _log = new();
    private readonly Process _process;

    public StandIn(params string[] options) : this(state => state, options)
    {
    }

    /// <summary>With the sample state changed by edit before the stand-in loads it.</summary>
    public StandIn(Func<string, string> edit, params string[] options)
    {
        var state = Path.Combine(Folder, "state.json");
        // The InfluxDB settings point at this stand-in, and a measurement at midnight today falls
        // in the window of an automatic download.
        File.WriteAllText(state, edit(File.ReadAllText("sample-state.json").Replace("\"port\": 5000", $"\"port\": {Port}")
            .Replace("\"measurements\": [", $"\"measurements\": [ {{ \"pvDeviceId\": 8, \"timestamp\": \"{DateTime.Today:s}\", \"values\": {{ \"isc\": 1.5 }} }},")));
        _process = Child.Start(_log, "dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "PvBlocksSystem.dll"), "--state", state, "--urls", $"http://{Host}" }.Concat(options).ToArray());
        Child.WaitFor(() => Log.Contains("listening on"));
        Environment.SetEnvironmentVariable("HOME", Folder);
        Cli.Run("config", "--host", Host);
    }

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(Folder, true);
    }
}

/// <summary>Starts a built program and gathers what it prints.</summary>
public static class Child
{
    public static Process Start(StringBuilder log, string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        args.ToList().ForEach(info.ArgumentList.Add);
        var process = new Process { StartInfo = info };
        DataReceivedEventHandler append = (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>A program as built in its own project folder beside tests/.</summary>
    public static string Built(string folder, string dll) =>
        Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(folder, "bin")), dll);

    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// A socat pty pair in a new folder; given the CBox stand-in's firmware, serial and product, the
/// stand-in runs on the far end and saves what it is flashed with to Image.
/// </summary>
public sealed class PtyPair : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("cbox-").FullName;
    public string Port => Path.Combine(Folder, "A");
    public string Image => Path.Combine(Folder, "image.bin");
    private readonly StringBuilder _log = new();
    private readonly List<Process> _processes = new();

    public PtyPair(params string[] registers)
    {
        var far = Path.Combine(Folder, "B");
        _processes.Add(Child.Start(_log, "socat", $"pty,raw,echo=0,link={Port}", $"pty,raw,echo=0,link={far}"));
        Child.WaitFor(() => File.Exists(Port) && File.Exists(far));
        if (registers.Length > 0)
        {
            _processes.Add(Child.Start(_log, "dotnet", new[] { Child.Built(Path.Combine("stubs", "CBoxDevice"), "CBoxDevice.dll"), far }.Concat(registers).Append(Image).ToArray()));
            Child.WaitFor(() => Log.Contains("cbox on"));
        }
    }

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    public void Dispose()
    {
        _processes.ForEach(p => p.Kill(true));
        Directory.Delete(Folder, true);
    }
}

/// <summary>Runs the client through its entry point, as a user runs it, on a test console.</summary>
public static class Cli
{
    /// <summary>The client as built in its own folder, for runs in a child process.</summary>
    public static readonly string Program = Child.Built("src", "pvblocks.dll");

    public static (int Code, string Output) Run(params string[] args) => Run(new TestConsole(), args);

    public static (int Code, string Output) Run(TestConsole console, params string[] args)
    {
        AnsiConsole.Console = CurrentConsole.Instance;
        CurrentConsole.Instance.Console = console.Width(250);
        var code = (int)typeof(DordaLor.PvBlocks.Cli.ClientService).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
        return (code, console.Output);
    }

    /// <summary>Runs with an interactive console that answers the prompts in turn.</summary>
    public static (int Code, string Output) Answer(string[] answers, params string[] args)
    {
        var console = new TestConsole().Interactive();
        answers.ToList().ForEach(console.Input.PushTextWithEnter);
        return Run(console, args);
    }
}

/// <summary>
/// Spectre.Console.Cli writes its errors to the first AnsiConsole.Console it meets and keeps it:
/// this one stays and hands everything on to the console of the current run.
/// </summary>
public sealed class CurrentConsole : IAnsiConsole
{
    public static readonly CurrentConsole Instance = new();
    public IAnsiConsole Console { get; set; } = new TestConsole();
    public Profile Profile => Console.Profile;
    public IAnsiConsoleCursor Cursor => Console.Cursor;
    public IAnsiConsoleInput Input => Console.Input;
    public IExclusivityMode ExclusivityMode => Console.ExclusivityMode;
    public RenderPipeline Pipeline => Console.Pipeline;
    public void Clear(bool home) => Console.Clear(home);
    public void Write(IRenderable renderable) => Console.Write(renderable);
}
