using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Valnovan;
using Xunit;

/// <summary>
/// Starts stubs/ValnovanService on a free port of this machine for the tests, and stops it after them.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public const string IKey = "DIVALNOVANSTANDIN001";
    public const string SKey = "StandInSecretKeyForLocalRunsAndTests0001";
    public const string IKeyNoLogo = "DIVALNOVANSTANDIN002";
    public const string SKeyNoLogo = "StandInSecretKeyForLocalRunsAndTests0002";

    private readonly Process service;

    public int port { get; }

    /// <summary>
    /// The requests the stand-in logged ("GET /auth/v2/check -> 401"), in order.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> requests { get; } = new System.Collections.Concurrent.ConcurrentQueue<string>();

    public ServiceFixture() : this(0)
    {
    }

    /// <summary>
    /// A stand-in whose clock runs clockOffset seconds ahead of this machine's.
    /// </summary>
    internal ServiceFixture(long clockOffset)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        this.port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        string dll = Path.Combine(root, "stubs", "ValnovanService", "bin", "Debug", "net10.0", "ValnovanService.dll");
        var start = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --clock-offset {2}", dll, this.port, clockOffset))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        this.service = Process.Start(start);
        string line;
        while ((line = this.service.StandardOutput.ReadLine()) != null && !line.StartsWith("listening on"))
        {
        }
        if (line == null)
        {
            throw new InvalidOperationException("The service stand-in did not start: " + this.service.StandardError.ReadToEnd());
        }
        // The stand-in logs every request: keep its pipe drained.
        new System.Threading.Thread(() =>
        {
            while ((line = this.service.StandardOutput.ReadLine()) != null)
            {
                this.requests.Enqueue(line);
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A GUI configuration pointed at the stand-in, as a program using the library fills it.
    /// </summary>
    public Valnovan.Gui.Configuration CreateConfiguration(string iKey = IKey, string sKey = SKey)
    {
        var configuration = new Valnovan.Gui.Configuration();
        configuration.host = "localhost";
        configuration.connectViaPort = this.port;
        configuration.iKey = iKey;
        configuration.sKey = sKey;
        configuration.agentString = "Tests";
        // WPF does not run here: the compatible (WinForms) dialog, as a program on Mono chooses.
        configuration.displayMode = Valnovan.Gui.GuiDisplayMode.Always;
        return configuration;
    }

    /// <summary>
    /// A port of this machine that nothing listens on.
    /// </summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return closedPort;
    }

    public void Dispose()
    {
        if (!this.service.HasExited)
        {
            this.service.Kill();
        }
        this.service.Dispose();
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}
