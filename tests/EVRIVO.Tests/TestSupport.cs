using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// The manager's services keep static state (AppPaths, the Fika role, the runtime registry): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVRIVO.Tests;

/// <summary>
/// A temporary install folder and temporary application-data folders (existing, as on a real machine: .NET returns
/// "" for a special folder that does not exist), with AppPaths pointed at them the way the program does it.
/// </summary>
public sealed class TempInstall : IDisposable
{
    public TempInstall()
    {
        Temp = Directory.CreateTempSubdirectory("evrivo-test-").FullName;
        Root = Path.Combine(Temp, "install");
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Temp, "appdata")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Temp, "localappdata")).FullName);
        AppPaths.SetActiveEnvironment(Root, "main", "");
    }

    public string Temp { get; }
    public string Root { get; }

    /// <summary>Writes a file under the install root (or an absolute path) and returns its full path.</summary>
    public string Write(string relativePath, string content = "x")
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Writes an executable shell script in place of a Windows program.</summary>
    public string Script(string relativePath, string body)
    {
        var path = Write(relativePath, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>Lays a folder out as a complete SPT installation, as SptInstallationValidator expects it.</summary>
    public string Spt(string folder)
    {
        foreach (var file in new[] { "EscapeFromTarkov.exe", "EscapeFromTarkov_Data/x", "UnityPlayer.dll", "winhttp.dll",
                     "BepInEx/core/BepInEx.dll", "BepInEx/patchers/spt-prepatch.dll", "BepInEx/plugins/spt/spt-core.dll",
                     "SPT/SPT.Launcher.exe", "SPT/SPT.Server.exe", "SPT/SPTarkov.Common.dll", "SPT/SPT_Data/x" })
            Write(Path.Combine(folder, file));
        return folder;
    }

    public void Dispose()
    {
        AppPaths.ClearActiveEnvironment();
        try { Directory.Delete(Temp, true); } catch { }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Kills each process a test started, with its children.</summary>
    public static void Kill(IEnumerable<int> pids)
    {
        foreach (var pid in pids)
            try { using var process = Process.GetProcessById(pid); process.Kill(true); process.WaitForExit(5_000); } catch { }
    }
}

/// <summary>
/// Serves a folder over HTTP on 127.0.0.1 like the mod database host: files as they are, folders as auto-index
/// listings of links, 404 for anything else.
/// </summary>
public sealed class StaticFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public StaticFileServer(string folder)
    {
        _folder = folder;
        var port = TempInstall.FreePort();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            lock (Requests) Requests.Add(relative);
            var path = Path.Combine(_folder, relative);
            byte[] body;
            if (File.Exists(path)) body = File.ReadAllBytes(path);
            else if (Directory.Exists(path))
                body = Encoding.UTF8.GetBytes("<html><body><a href=\"../\">../</a>" + string.Concat(
                    Directory.GetDirectories(path).Select(d => $"<a href=\"{Uri.EscapeDataString(Path.GetFileName(d))}/\">x</a>")
                        .Concat(Directory.GetFiles(path).Select(f => $"<a href=\"{Uri.EscapeDataString(Path.GetFileName(f))}\">x</a>")))
                    + "</body></html>");
            else { context.Response.StatusCode = 404; body = []; }
            try { await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); } catch { }
        }
    }

    public void Dispose() => _listener.Close();
}
