using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RenviLix.Tests;

/// <summary>Runs a program built beside the tests, as its users start it: dotnet name.dll args.</summary>
public static class Programs
{
    public static Process Start(string dll, string workingDirectory, IDictionary<string, string?> environment, params string[] args)
    {
        // Standard input is redirected so that Cli can close it, leaving the child nothing to wait
        // on from the console.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // The environment starts as a copy of this process's variables; these entries override or
        // add to it.
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return Process.Start(start)!;
    }

    public static (int Code, string Out, string Err) Cli(string workingDirectory, IDictionary<string, string?> environment, params string[] args)
    {
        using var process = Start("renvilix.dll", workingDirectory, environment, args);
        // Closing stdin gives the child an immediate end-of-file if it reads input.
        process.StandardInput.Close();
        // Both streams are read concurrently before waiting, so a child that fills one pipe is not
        // blocked while the other is drained.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After two minutes the whole process tree is killed, and the exception names the command
        // that hung.
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException("renvilix " + string.Join(' ', args)); }
        return (process.ExitCode, output.Result, error.Result);
    }
}

/// <summary>Gives each test a new directory of its own and deletes it afterwards.</summary>
public abstract class InTemporaryDirectory : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named folder; Dispose deletes it with all its contents.
    /// </summary>
    protected readonly string root = Directory.CreateTempSubdirectory("renvilix-tests-").FullName;

    public void Dispose() => Directory.Delete(root, true);
}

/// <summary>Starts both stand-ins on free loopback ports for the tests that reach them.</summary>
public sealed class StandIns : IDisposable
{
    private readonly List<Process> processes = [];
    public string OpenAiUrl { get; }
    public string ServiceUrl { get; }

    public StandIns()
    {
        OpenAiUrl = Start("OpenAiStub.dll") + "/v1";
        ServiceUrl = Start("RenviLixServiceStub.dll") + "/v1";
    }

    private string Start(string dll)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose a free port; the listener is stopped again so the stub can
        // bind that port.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string url = "http://127.0.0.1:" + port;
        var process = Programs.Start(dll, AppContext.BaseDirectory, new Dictionary<string, string?>(), "--urls", url);
        processes.Add(process);
        // Output lines are read and discarded so the child's pipes keep draining.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; Thread.Sleep(200))
        {
            // Any HTTP response, whatever its status, means the server is up. A connection failure
            // surfaces from .Result as an AggregateException and is retried every 200 ms while the
            // process is still running.
            try { http.GetAsync(url).Result.Dispose(); return url; }
            catch (AggregateException) when (!process.HasExited) { }
        }
        // Reached when 60 seconds pass without any response.
        throw new InvalidOperationException(dll + " did not start.");
    }

    public void Dispose()
    {
        // Kill(true) also ends any processes each stub has started.
        foreach (var process in processes) { if (!process.HasExited) process.Kill(true); process.Dispose(); }
    }
}

[CollectionDefinition("stand-ins")]
public sealed class StandInCollection : ICollectionFixture<StandIns>;
