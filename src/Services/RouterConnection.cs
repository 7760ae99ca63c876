/*
 * Wraps an SSH session and an SFTP session to one router, with host keys pinned in a shared
 * known-hosts file. The SSH host key is checked against that file and recorded on first use. The
 * SFTP session accepts only the exact key the SSH session just saw, so Connect must open SSH
 * before SFTP. Checked wraps each script so that a random marker prints only when the script runs
 * to its end, and returns the output without it.
 */
using System.IO;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace ZalbeVia.Config.Services;

public sealed class RouterConnection : IRemoteRouterConnection, IRouterConnection, IDisposable
{
    private readonly SshClient ssh;
    private readonly SftpClient sftp;
    public string Username { get; }
    /// <summary>
    /// Cleared by PasswordRemoved and by Dispose.
    /// </summary>
    public string Password { get; private set; }
    // Host keys are trusted on first use per host and port, and must match on every later connection.
    public static string KnownHostsFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeVia", "Config", "known_hosts");
    /// <summary>
    /// Serialises reads of and appends to the known-hosts file across all instances in the process.
    /// </summary>
    private static readonly object knownHostsLock = new();
    /// <summary>
    /// Set when SSH refused the host key, so Connect can turn the resulting failure into a clear
    /// message.
    /// </summary>
    private bool hostKeyChanged;

    public void PasswordRemoved() => Password = "";

    public RouterConnection(string host, int port, string user, string password)
    {
        Username = user; Password = password;
        ssh = new SshClient(host, port, user, password);
        sftp = new SftpClient(host, port, user, password);
        // Each session gets 12 seconds to connect; SFTP operations get 45 seconds.
        ssh.ConnectionInfo.Timeout = sftp.ConnectionInfo.Timeout = TimeSpan.FromSeconds(12);
        sftp.OperationTimeout = TimeSpan.FromSeconds(45);
        byte[]? hostKey = null;
        // Keeps the SSH host key for the SFTP check below and records whether trust was refused.
        ssh.HostKeyReceived += (_, e) => { hostKey = e.HostKey.ToArray(); hostKeyChanged = !(e.CanTrust = TrustHostKey(host + ":" + port, hostKey)); };
        // hostKey stays null until SSH has received a key, so SFTP connecting first would be
        // refused.
        sftp.HostKeyReceived += (_, e) => e.CanTrust = hostKey is not null && hostKey.AsSpan().SequenceEqual(e.HostKey);
    }

    public void Connect()
    {
        // Only a failure that follows a refused host key is rewritten; other SSH errors propagate
        // unchanged.
        try { ssh.Connect(); }
        catch (SshConnectionException) when (hostKeyChanged) { throw new InvalidOperationException($"Router host key changed. If this router was reset, remove its line from {KnownHostsFile}."); }
        // The identity query proves that commands run and complete before Connect returns.
        sftp.Connect(); Checked(":put [/system identity get name]");
    }

    private static bool TrustHostKey(string endpoint, byte[] key)
    {
        var entry = endpoint + " " + Convert.ToBase64String(key);
        lock (knownHostsLock)
        {
            var known = File.Exists(KnownHostsFile) ? File.ReadAllLines(KnownHostsFile) : [];
            // The trailing space stops "host:22" from matching a "host:222" line. A recorded entry
            // must match the key exactly; with no entry, the key is appended and trusted.
            if (known.FirstOrDefault(line => line.StartsWith(endpoint + " ")) is { } recorded) return recorded == entry;
            Directory.CreateDirectory(Path.GetDirectoryName(KnownHostsFile)!);
            File.AppendAllLines(KnownHostsFile, [entry]);
            return true;
        }
    }

    /// <summary>
    /// Returns standard output followed by error output, with ANSI escape sequences and carriage
    /// returns removed.
    /// </summary>
    public string Run(string script, int timeout = 45)
    {
        using var command = ssh.CreateCommand(script);
        command.CommandTimeout = TimeSpan.FromSeconds(timeout);
        var output = command.Execute() + command.Error;
        return Regex.Replace(output, @"\x1b\[[0-9;]*[A-Za-z]", "").Replace("\r", "");
    }

    public string Checked(string script)
    {
        // Each call gets a fresh random marker, so earlier output cannot contain it.
        var marker = "MW_OK_" + Guid.NewGuid().ToString("N");
        // Checked commands get 120 seconds instead of Run's default 45.
        return RequireCompletion(Run(BuildCheckedCommand(script, marker), 120), marker);
    }

    // Script failures must not leave the success marker in command output.
    public static string BuildCheckedCommand(string script, string marker) =>
        "{ :local mwCommand [:parse " + RouterScripts.Quote(script) + "]; $mwCommand; :put " +
        RouterScripts.Quote(marker) + "; }";

    /// <summary>
    /// The last line must be exactly the marker, and everything before it is returned. For example
    /// "name\nMW_OK_x" returns "name", while a failed script leaves no marker and throws.
    /// </summary>
    public static string RequireCompletion(string output, string marker)
    {
        var lines = output.Trim().Split('\n');
        if (lines.Length == 0 || lines[^1].Trim() != marker)
            throw new InvalidOperationException("Router command failed or did not finish. Check router permissions and configuration.");
        return string.Join('\n', lines[..^1]).Trim();
    }

    public string[] Ports() => Checked(":foreach i in=[/interface ethernet find] do={ :put [/interface ethernet get $i name]; }")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool HasFlash() => sftp.ListDirectory("/").Any(f => f.Name == "flash" && f.IsDirectory);

    public void UploadPackage(string filename, byte[] bytes)
    {
        // Rejects names with any directory part and any name not ending in .npk, so the file lands
        // at the SFTP root.
        if (Path.GetFileName(filename) != filename || !filename.EndsWith(".npk"))
            throw new ArgumentException("Invalid package name.");
        using var file = new MemoryStream(bytes); sftp.UploadFile(file, "/" + filename, true);
        // Verification compares the file size only.
        if (sftp.GetAttributes("/" + filename).Size != bytes.Length)
            throw new IOException("Package upload verification failed.");
    }

    public void UploadVerified(string directory, string filename, byte[] content)
    {
        // Creates a single directory level when it is missing.
        var path = "/" + directory; if (!sftp.Exists(path)) sftp.CreateDirectory(path);
        using var input = new MemoryStream(content);
        sftp.UploadFile(input, path + "/" + filename, true);
        using var output = new MemoryStream();
        sftp.DownloadFile(path + "/" + filename, output);
        // Downloads the file again and compares it byte for byte with what was sent.
        if (!output.ToArray().SequenceEqual(content)) throw new IOException("Portal verification failed: " + filename);
    }

    public string ExportRestCertificate()
    {
        // The export is given the bare name, and the file read and deleted afterwards is that name
        // plus .crt.
        var name = "mw-public-" + Guid.NewGuid().ToString("N");
        var file = name + ".crt";
        try
        {
            Checked("/certificate export-certificate [find where name=\"zalbevia-rest\"] type=pem file-name=" + RouterScripts.Quote(name));
            var pem = sftp.ReadAllText("/" + file);
            // Requires a certificate block and rejects any output that mentions a private key.
            if (!pem.Contains("-----BEGIN CERTIFICATE-----") || pem.Contains("PRIVATE KEY"))
                throw new InvalidOperationException("Router REST public certificate could not be read.");
            return pem;
        }
        finally { if (sftp.IsConnected && sftp.Exists("/" + file)) sftp.DeleteFile("/" + file); }
    }

    public void Dispose()
    {
        // Clears the password before releasing both sessions.
        Password = "";
        sftp.Dispose(); ssh.Dispose();
    }
}
