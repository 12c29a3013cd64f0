/*
 * Finds a free loopback port by binding a listener to port 0 and releasing it, then launches the
 * named app assembly under dotnet on that port. The child's stdout and stderr go into one shared
 * buffer. The constructor blocks until a stdout line reports the app is listening. If that takes
 * more than 30 seconds, it kills the process and throws with whatever was captured. Output can be
 * read from the test thread while the reader callbacks still append, so both sides lock the
 * buffer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalnono.Tests;

/// <summary>
/// Runs one of the stand-in web apps from stubs/ as a child process on a free loopback port and keeps
/// what it prints, so a test can read what the stand-in logs (such as an e-mailed code).
/// </summary>
public sealed class StandInProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public StandInProcess(string assemblyName)
    {
        // Port 0 lets the OS choose an unused port; the listener is stopped again so the child can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        // The stdout handler completes this when the listening line appears; TrySetResult makes a
        // second such line harmless.
        var started = new TaskCompletionSource();
        _process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"), "--urls", BaseUrl },
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                Environment = { ["Logging__Console__FormatterName"] = "simple", ["ASPNETCORE_ENVIRONMENT"] = "Development" }
            }
        };
        _process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the stream once the process exits.
            if (e.Data is null) return;
            lock (_output) _output.AppendLine(e.Data);
            if (e.Data.Contains("Now listening on", StringComparison.Ordinal)) started.TrySetResult();
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // On timeout, Dispose kills the child so it cannot keep the port. Output still returns the
        // text captured so far for the exception message.
        if (!started.Task.Wait(TimeSpan.FromSeconds(30)))
        {
            Dispose();
            throw new InvalidOperationException($"{assemblyName} did not start:\n{Output}");
        }
    }

    public string BaseUrl { get; }

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public void Dispose()
    {
        // entireProcessTree also ends any processes the dotnet host started.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
