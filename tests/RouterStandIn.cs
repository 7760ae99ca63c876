/*
 * Runs a Python router stub as a child process for tests and hands out RouterConnection objects
 * logged in as admin against it. The static constructor points RouterConnection.KnownHostsFile at
 * a fresh temporary file before any instance exists. Each instance owns its process and folder
 * until Dispose removes both.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZalbeVia.Config.Services;

namespace ZalbeVia.Config.Tests;

/// <summary>
/// Starts stubs/router/router.py on a free port in a temporary folder, and stops it on Dispose.
/// </summary>
public sealed class RouterStandIn : IDisposable
{
    public const string Password = "router-pass";
    private readonly Process process;
    public int Port { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("router-").FullName;
    public string Files => Path.Combine(Folder, "files");
    public string Commands => File.ReadAllText(Path.Combine(Folder, "commands.log"));

    // The tests record host keys in a store of their own, not the user's.
    static RouterStandIn() => RouterConnection.KnownHostsFile = Path.Combine(Directory.CreateTempSubdirectory("known-hosts-").FullName, "known_hosts");

    public RouterStandIn() : this("advanced") { }

    internal RouterStandIn(string mode)
    {
        // Binding to port 0 makes the system choose an unused loopback port, which is then
        // released so the script can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // From the build output directory, the loop climbs parent folders until one contains the
        // stub script.
        var script = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(script, "stubs/router/router.py"))) script = Path.GetDirectoryName(script.TrimEnd('/'))!;
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { "-W", "ignore", Path.Combine(script, "stubs/router/router.py"), Port.ToString(), Folder, Password, mode }) start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        // Blocks on the script's first output line; anything other than "ready", including end of
        // output, throws.
        if (process.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("The router stand-in did not start.");
    }

    /// <summary>
    /// The default is the password the stub was started with, so another value tests rejected
    /// credentials.
    /// </summary>
    public RouterConnection Connect(string password = Password)
    {
        var router = new RouterConnection("127.0.0.1", Port, "admin", password);
        router.Connect();
        return router;
    }

    public void Dispose()
    {
        // Waiting for exit ensures the process has ended before its folder is deleted recursively.
        process.Kill(); process.WaitForExit(); process.Dispose();
        Directory.Delete(Folder, true);
    }
}
