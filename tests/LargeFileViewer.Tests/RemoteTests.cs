/*
 * Runs a real sshd and a Python update stub on free loopback ports as xunit class fixtures, then
 * drives the SFTP download of RemoteOpenDialog and UpdateCheckService against them. Each server's
 * constructor picks a port and prepares its own temp Dir, then calls Start, which launches the
 * process and polls until the port accepts connections. Dispose kills the process and deletes Dir.
 * Pump keeps the WinForms message loop running while an async dialog call finishes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Tests;

/// <summary>Starts a server process on a free loopback port; killed on dispose.</summary>
public abstract class LoopbackServer : IDisposable
{
    /// <summary>
    /// The GUID in "N" format makes the directory unique to each fixture instance, and Dispose
    /// deletes it recursively with everything the tests wrote into it.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "lfv_srv_" + Guid.NewGuid().ToString("N"));
    public readonly int Port;
    private Process? _proc;

    protected LoopbackServer()
    {
        Directory.CreateDirectory(Dir);
        // Binding to port 0 lets the OS choose a free port; the listener is stopped right away so
        // the server process can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
    }

    protected void Start(string exe, string args)
    {
        _proc = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
        // Up to 100 tries with 100 ms sleeps, so about 10 s plus connect time before giving up;
        // the first successful connect proves the server listens, and that client is disposed at
        // once.
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new TimeoutException(exe + " did not listen");
    }

    public void Dispose()
    {
        // Exceptions from Kill are swallowed so that the directory is still deleted, and waiting
        // for exit first means the server is gone before its files are removed.
        try { _proc?.Kill(); _proc?.WaitForExit(); } catch { }
        Directory.Delete(Dir, true);
    }

    /// <summary>
    /// Calls DoEvents every 10 ms so continuations posted to the UI thread can run, and fails after
    /// 60 s; Result rethrows a faulted task's exception wrapped in an AggregateException.
    /// </summary>
    public static T Pump<T>(Task<T> task)
    {
        var sw = Stopwatch.StartNew();
        while (!task.IsCompleted && sw.Elapsed.TotalSeconds < 60) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(task.IsCompleted, "timed out");
        return task.Result;
    }
}

/// <summary>
/// Debian's sshd with a fresh host key and password login for the user lfvtest (password
/// lfvtest-pw), which .ci/run creates.
/// </summary>
public sealed class SshdServer : LoopbackServer
{
    public readonly string Fingerprint;

    public SshdServer()
    {
        string key = Path.Combine(Dir, "host_key"), cfg = Path.Combine(Dir, "sshd_config");
        // Makes a fresh ed25519 host key with no passphrase, writing the private key to host_key
        // and the public key to host_key.pub.
        Process.Start("ssh-keygen", $"-q -t ed25519 -N \"\" -f {key}")!.WaitForExit();
        // A .pub line reads "type base64-blob comment", so field 1 is the key blob; its SHA-256 in
        // unpadded base64 with a "SHA256:" prefix is the fingerprint format OpenSSH prints.
        byte[] blob = Convert.FromBase64String(File.ReadAllText(key + ".pub").Split(' ')[1]);
        using (var sha = SHA256.Create())
            Fingerprint = "SHA256:" + Convert.ToBase64String(sha.ComputeHash(blob)).TrimEnd('=');
        // Restricts sshd to loopback on the fixture port, with password login for one user and the
        // built-in sftp subsystem, and keeps the pid file inside Dir.
        File.WriteAllText(cfg, $"Port {Port}\nListenAddress 127.0.0.1\nHostKey {key}\nPidFile {Dir}/sshd.pid\n" +
            "UsePAM no\nPasswordAuthentication yes\nAllowUsers lfvtest\nSubsystem sftp internal-sftp\n");
        // sshd checks for this privilege-separation directory at startup.
        Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground, so the Process handle is the server itself and Kill
        // stops it.
        Start("/usr/sbin/sshd", $"-D -f {cfg}");
    }

    /// <summary>
    /// The defaults give a login that succeeds; tests pass a wrong password or fingerprint to force
    /// each failure path.
    /// </summary>
    public SftpProfile Profile(string password = "lfvtest-pw", string? fingerprint = null) => new()
    {
        Host = "127.0.0.1", Port = Port, Username = "lfvtest", Password = password,
        HostKeyFingerprint = fingerprint ?? Fingerprint,
    };
}

public class RemoteOpenTests : IClassFixture<SshdServer>
{
    private readonly SshdServer _sshd;
    public RemoteOpenTests(SshdServer sshd) => _sshd = sshd;

    [Fact]
    public void SftpDownload_BringsRemoteBytesIntoTempFile()
    {
        byte[] data = new byte[64_000];
        new Random(1).NextBytes(data);
        // Server and test share one machine, so this local path is also the path sftp serves.
        string remote = Path.Combine(_sshd.Dir, "data.log");
        File.WriteAllBytes(remote, data);
        using var dlg = new RemoteOpenDialog();
        // A null result means no error.
        Assert.Null(LoopbackServer.Pump(dlg.DownloadSftpAsync(_sshd.Profile(), remote)));
        try
        {
            Assert.Equal(data, File.ReadAllBytes(dlg.DownloadedFilePath!));
            Assert.Equal($"lfvtest@127.0.0.1:{remote}", dlg.RemoteDisplayName);
        }
        finally { File.Delete(dlg.DownloadedFilePath!); }
    }

    [Fact]
    public void SftpWrongPasswordOrChangedHostKey_GivesErrorAndNoFile()
    {
        string remote = Path.Combine(_sshd.Dir, "x.txt");
        File.WriteAllText(remote, "x");
        using var dlg = new RemoteOpenDialog();
        // Both failures return localized text and leave DownloadedFilePath null; reusing one
        // dialog also shows that a failed attempt leaves no file behind for the next.
        string? error = LoopbackServer.Pump(dlg.DownloadSftpAsync(_sshd.Profile(password: "wrong"), remote));
        Assert.Equal(Lang.T("Dialog.RemoteOpen.ConnectFailed", "Permission denied (password)."), error);
        Assert.Null(dlg.DownloadedFilePath);

        // A fingerprint that does not match the server key yields the host-key-changed message
        // naming the host.
        error = LoopbackServer.Pump(dlg.DownloadSftpAsync(_sshd.Profile(fingerprint: "SHA256:AAAA"), remote));
        Assert.Equal(Lang.T("Dialog.RemoteOpen.HostKeyChanged", "127.0.0.1"), error);
        Assert.Null(dlg.DownloadedFilePath);
    }
}

/// <summary>stubs/update-server serving Dir/update.json.</summary>
public sealed class UpdateServer : LoopbackServer
{
    public UpdateServer()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        // The manifest exists before the server starts.
        File.WriteAllText(Manifest, "{}");
        Start("python3", $"{root}/stubs/update-server/server.py {Port} {Manifest}");
    }

    public string Manifest => Path.Combine(Dir, "update.json");

    public AppSettings Settings(string version)
    {
        // Every call rewrites the shared manifest, so each test sets its own version before
        // checking.
        File.WriteAllText(Manifest, $"{{\"version\":\"{version}\",\"notes\":\"n\",\"notesUrl\":\"http://127.0.0.1/n\",\"downloadUrl\":\"http://127.0.0.1/d\"}}");
        return new AppSettings { UpdateManifestUrl = $"http://127.0.0.1:{Port}/update.json" };
    }
}

public class UpdateCheckTests : IClassFixture<UpdateServer>
{
    private readonly UpdateServer _server;
    public UpdateCheckTests(UpdateServer server) => _server = server;

    [Fact]
    public void NewerVersion_IsReported()
    {
        // 99.1 is above the current version, so it is reported, and OpenUrl is taken from
        // downloadUrl.
        var info = UpdateCheckService.CheckAsync(_server.Settings("99.1"), manual: false).Result;
        Assert.Equal("99.1", info!.LatestVersion);
        Assert.Equal("http://127.0.0.1/d", info.OpenUrl);
    }

    [Fact]
    public void SkippedVersion_OnlyManualReports()
    {
        var settings = _server.Settings("99.2");
        // After a skip, an automatic check returns null while a manual check still reports that
        // version.
        UpdateCheckService.MarkSkipped(settings, new UpdateCheckService.UpdateInfo { LatestVersion = "99.2" });
        Assert.Null(UpdateCheckService.CheckAsync(settings, manual: false).Result);
        Assert.Equal("99.2", UpdateCheckService.CheckAsync(settings, manual: true).Result!.LatestVersion);
    }

    [Fact]
    public void OlderOrSameVersion_GivesNull()
    {
        Assert.Null(UpdateCheckService.CheckAsync(_server.Settings("0.9"), manual: true).Result);
        // ToString(3) yields major.minor.build, so an equal version counts as not newer.
        Assert.Null(UpdateCheckService.CheckAsync(_server.Settings(UpdateCheckService.CurrentVersion.ToString(3)), manual: true).Result);
    }
}
