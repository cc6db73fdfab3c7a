/*
 * Keeps one running copy of the app. The first process takes a named mutex and listens on a named
 * pipe. Later processes write a short message to that pipe, which makes the first raise
 * ActivationRequested. Both names derive from the app id with spaces replaced by dots, and the
 * mutex lives in the Local namespace, so the lock is per session.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace SPTModManager.Services;

public sealed class SingleInstanceService : IDisposable
{
    private readonly string _mutexName;
    private readonly string _pipeName;
    private Mutex? _mutex;
    private CancellationTokenSource? _cts;

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    public event EventHandler? ActivationRequested;

    public SingleInstanceService(string appId)
    {
        var normalised = appId.Replace(' ', '.');
        _mutexName = @"Local\" + normalised + ".Mutex";
        _pipeName = normalised + ".Activation";
    }

    public bool TryBecomePrimary()
    {
        // Requests ownership on creation. If another process already holds the mutex, the handle
        // is dropped so Dispose has nothing to release.
        _mutex = new Mutex(true, _mutexName, out var owns);
        if (!owns)
        {
            _mutex.Dispose();
            _mutex = null;
        }
        return owns;
    }

    public void StartListening()
    {
        _cts = new CancellationTokenSource();
        // The loop runs unobserved. It logs its own errors and ends on cancellation.
        _ = ListenLoopAsync(_cts.Token);
    }

    public void RequestActivation()
    {
        try
        {
            // Passing -1 lets any process set the foreground window, so the primary can bring its
            // window forward when activated.
            AllowSetForegroundWindow(-1);
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            // Waits up to one second for the server. A timeout or any other error is swallowed.
            client.Connect(1000);
            var payload = Encoding.UTF8.GetBytes("ACTIVATE");
            client.Write(payload, 0, payload.Length);
        }
        catch
        {
            // The primary process may already be closing.
        }
    }

    private async Task ListenLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Allows only one server instance, and a fresh one is created for each connection.
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
                var buffer = new char[16];
                // The message content is read but never checked, so any connection raises the
                // event.
                await reader.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
                ActivationRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                AppLog.Write("Single-instance activation listener error: " + ex.Message);
                // Pauses before recreating the pipe so a repeating error does not spin. A
                // cancellation during the delay escapes the loop and ends it.
                await Task.Delay(250, token).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        // Reached with a non-null mutex only in the primary, because TryBecomePrimary clears
        // _mutex otherwise.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
    }
}
