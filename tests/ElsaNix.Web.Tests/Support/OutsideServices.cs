using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ElsaNix.Web.Tests.Support;

/// <summary>The outside services stand-in (stubs/Services), started once for the test run as its own process.</summary>
public static class OutsideServices
{
    /// <summary>
    /// Lazy runs Start once even under parallel first reads, and a startup failure is cached and
    /// rethrown on later reads.
    /// </summary>
    private static readonly Lazy<(int Http, int Smtp)> Ports = new(Start);

    public static int HttpPort => Ports.Value.Http;
    public static int SmtpPort => Ports.Value.Smtp;
    public static string Url => $"http://127.0.0.1:{HttpPort}";

    /// <summary>The stand-in's own routes for tests (kept SMS and mail, marking a payment paid).</summary>
    public static readonly HttpClient Client = new();

    private static (int, int) Start()
    {
        var dll = Path.Combine(Repo.Root, "stubs", "Services", "bin",
            new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name, "net10.0", "ServicesStandIn.dll");
        var (http, smtp) = (FreePort(), FreePort());
        var process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--port", $"{http}", "--smtp-port", $"{smtp}"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Redirected output is read and discarded so the child never blocks on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Kill throws InvalidOperationException when the process has already exited, so that case
        // is ignored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(); } catch (InvalidOperationException) { } };
        // Up to 100 attempts 100 ms apart, about ten seconds, before giving up.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var tcp = new TcpClient("127.0.0.1", http);
                return (http, smtp);
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("the services stand-in did not start: " + dll);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public static class Repo
{
    public static readonly string Root = Find();

    private static string Find()
    {
        // Walks up from the test output folder until a directory holds the solution file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "ElsaNix.Web.slnx")))
                return dir.FullName;
        throw new InvalidOperationException("repository root not found");
    }
}
