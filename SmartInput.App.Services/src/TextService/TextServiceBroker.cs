using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SmartInput.Core.Diagnostics;

namespace SmartInput.App.Services.TextService;

/// <summary>A shortcut as the text service listens for it: a virtual key and MOD_ALT/MOD_CONTROL/MOD_SHIFT bits.</summary>
internal readonly record struct TextServiceChord(uint VirtualKey, uint Modifiers)
{
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{VirtualKey},{Modifiers}");
}

/// <summary>
/// The app's side of the text service: a named-pipe server the text-input processor connects to
/// from inside other applications. Each request is one <see cref="TextServiceWire"/> frame; the
/// coordinator answers it and the answer goes back as one frame on the same connection.
/// </summary>
internal sealed class TextServiceBroker : IDisposable
{
    private readonly ManualCorrectionCoordinator _coordinator;
    private readonly Func<SafePipeHandle, int> _clientProcessId;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _listening;
    private long _nextConnection;

    /// <param name="clientProcessId">Identifies the process at the other end of a connection;
    /// by default Windows tells (GetNamedPipeClientProcessId).</param>
    public TextServiceBroker(
        ManualCorrectionCoordinator coordinator,
        string? pipeName = null,
        Func<SafePipeHandle, int>? clientProcessId = null)
    {
        _coordinator = coordinator;
        PipeName = pipeName ?? $"TalleNorTyping.TextService.{Environment.ProcessId}";
        _clientProcessId = clientProcessId ?? ClientProcessIdOf;
        _listening = Task.Run(() => ListenAsync(_stop.Token));
    }

    public string PipeName { get; }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                // CurrentUserOnly: only this user's processes may connect.
                server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Write("TextService", $"The broker pipe could not be opened ({exception.GetType().Name}); manual correction is unavailable.");
                return;
            }

            try
            {
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                await server.DisposeAsync().ConfigureAwait(false);
                if (exception is IOException)
                {
                    // A client that left before the connection completed; wait for the next.
                    continue;
                }

                return;
            }

            _ = ServeAsync(server, Interlocked.Increment(ref _nextConnection), token);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream server, long connection, CancellationToken token)
    {
        await using (server.ConfigureAwait(false))
        {
            try
            {
                var processId = _clientProcessId(server.SafePipeHandle);
                var client = new TextServiceClient(connection, processId, ExecutableOf(processId));
                while (await TextServiceWire.ReadAsync(server, token).ConfigureAwait(false) is { } message)
                {
                    await TextServiceWire.WriteAsync(server, _coordinator.Handle(client, message), token).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away or the broker is stopping; the connection simply ends.
            }
            catch (Exception exception)
            {
                DiagnosticLog.Write("TextService", $"A text-service connection failed ({exception.GetType().FullName}); it was closed.");
            }
        }
    }

    /// <summary>The process's executable file name, as <see cref="TextServiceHostPolicy.Find"/> matches it.</summary>
    private static string ExecutableOf(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName + ".exe";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return "unknown";
        }
    }

    private static int ClientProcessIdOf(SafePipeHandle pipe)
        => GetNamedPipeClientProcessId(pipe, out var processId)
            ? (int)processId
            : throw new IOException("The text-service client's process could not be identified.", Marshal.GetLastPInvokeError());

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    public void Dispose()
    {
        _stop.Cancel();
        // Waiting is bounded: a connection being served ends on the same cancellation.
        _listening.Wait(TimeSpan.FromSeconds(2));
        _stop.Dispose();
    }
}

/// <summary>
/// Where the text-input processor finds the broker and the shortcuts to listen for: a named
/// shared-memory section in this session holding one <see cref="TextServiceWire"/> frame. It lasts
/// as long as this object (or the app) does, so a stopped app leaves nothing stale behind.
/// </summary>
internal sealed class TextServicePublication : IDisposable
{
    public const string SectionName = @"Local\TalleNorTyping.TextService.Publication";

    private readonly MemoryMappedFile _section;

    public TextServicePublication(string pipeName, TextServiceChord? convert, TextServiceChord? lastWord, TextServiceChord? undo)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["v"] = "1",
            ["pipe"] = pipeName,
            ["pid"] = Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
        };
        if (convert is { } c) fields["convert"] = c.ToString();
        if (lastWord is { } l) fields["lastword"] = l.ToString();
        if (undo is { } u) fields["undo"] = u.ToString();
        var payload = TextServiceWire.Encode(fields)
            ?? throw new InvalidDataException("The text-service settings cannot be encoded.");

        _section = MemoryMappedFile.CreateOrOpen(SectionName, 4 + TextServiceWire.MaxPayload);
        using var view = _section.CreateViewAccessor();
        // The same frame as on the pipe: the payload's length, then the payload.
        view.Write(0, payload.Length);
        view.WriteArray(4, payload, 0, payload.Length);
    }

    public void Dispose() => _section.Dispose();
}
