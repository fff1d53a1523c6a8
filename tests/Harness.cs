using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Spectre.Console;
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

    public StandIn(params string[] options)
    {
        var state = Path.Combine(Folder, "state.json");
        File.WriteAllText(state, File.ReadAllText("sample-state.json").Replace("\"port\": 5000", $"\"port\": {Port}"));
        _process = Child.Start(_log, "PvBlocksSystem.dll", new[] { "--state", state, "--urls", $"http://{Host}" }.Concat(options).ToArray());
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

/// <summary>Starts a program of the test's output folder and gathers what it prints.</summary>
public static class Child
{
    public static Process Start(StringBuilder log, string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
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

/// <summary>Runs the client through its entry point, as a user runs it, on a test console.</summary>
public static class Cli
{
    public static (int Code, string Output) Run(params string[] args) => Run(new TestConsole(), args);

    public static (int Code, string Output) Run(TestConsole console, params string[] args)
    {
        AnsiConsole.Console = console.Width(250);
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
