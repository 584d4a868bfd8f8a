/*
 * Listens on a named pipe for one-line capture requests and answers each connection with a single
 * reply line. Start launches ListenAsync. Each pass of its loop creates a pipe instance, waits for
 * a client, reads a bounded line, parses it through IntentRouter, replies "accepted" or
 * "rejected:<reason>", and awaits the handler before serving the next connection. Outcomes go to
 * the diagnostics journal. Dispose cancels the shared token, which ends a pending wait or read and
 * stops the loop.
 */
using System.Text;
using System.IO.Pipes;
using GaldaVio.Core;
using GaldaVio.Diagnostics;

namespace GaldaVio.Windows;

internal sealed class IntentPipeServer : IDisposable
{
    /// <summary>
    /// Caps a request line in characters and also sets the pipe's in and out buffer sizes.
    /// </summary>
    private const int MaxMessageLength = 16 * 1024;

    private readonly string _pipeName;
    private readonly Func<CaptureIntent, Task> _handler;
    private readonly DiagnosticsJournal _diagnostics;
    private readonly CancellationTokenSource _stop = new();
    private Task? _listenTask;

    public IntentPipeServer(
        string pipeName,
        Func<CaptureIntent, Task> handler,
        DiagnosticsJournal diagnostics)
    {
        _pipeName = pipeName;
        _handler = handler;
        _diagnostics = diagnostics;
    }

    public void Start()
    {
        // Kept so that Dispose can wait on the running loop.
        _listenTask = ListenAsync(_stop.Token);
    }

    private async Task ListenAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            var connectionFailed = false;
            try
            {
                // Each pass disposes its single-instance pipe, so the next client connects only
                // after the previous one was answered and its handler finished.
                using var server = CreateServer();
                await server.WaitForConnectionAsync(cancellation).ConfigureAwait(false);

                // leaveOpen stops the reader and writer from closing the pipe, which its own using
                // disposes. The writer emits no byte order mark, so the reply line starts with its
                // text. AutoFlush sends each reply at once.
                using var reader = new StreamReader(server, Encoding.UTF8, false, 512, leaveOpen: true);
                using var writer = new StreamWriter(server, new UTF8Encoding(false), 512, leaveOpen: true)
                {
                    AutoFlush = true
                };

                // Null means the line exceeded the limit or the client closed before sending
                // anything; both are answered as message-size.
                var message = await ReadBoundedLineAsync(reader, cancellation).ConfigureAwait(false);
                if (message is null)
                {
                    _diagnostics.RecordPipeRejection("message-size");
                    await writer.WriteLineAsync("rejected:message-size").ConfigureAwait(false);
                    continue;
                }

                var parsed = IntentRouter.ParsePipeMessage(message);
                if (!parsed.Accepted)
                {
                    _diagnostics.RecordPipeRejection("unknown-intent");
                    await writer.WriteLineAsync("rejected:" + SanitizeResponse(parsed.Message))
                        .ConfigureAwait(false);
                    continue;
                }

                _diagnostics.RecordPipeAccepted(IntentRouter.Serialize(parsed.Intent));
                // The reply goes out before the handler runs, so the client learns of acceptance
                // without waiting for the capture.
                await writer.WriteLineAsync("accepted").ConfigureAwait(false);
                try
                {
                    await _handler(parsed.Intent).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // A failing capture is recorded; the listener keeps accepting requests.
                    _diagnostics.RecordPipeListenerFailure(exception);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                break;
            }
            catch (IOException)
            {
                // A broken connection only ends this pass; after a 100 ms pause a fresh instance
                // is opened.
                connectionFailed = true;
            }
            catch (UnauthorizedAccessException)
            {
                // Access to the pipe was denied, so the listener records it and stops instead of
                // retrying.
                _diagnostics.RecordPipeRejection("pipe-access");
                break;
            }
            catch (Exception exception)
            {
                _diagnostics.RecordPipeListenerFailure(exception);
                break;
            }

            if (connectionFailed && !cancellation.IsCancellationRequested)
            {
                // Cancellation during this pause throws outside the try and ends the task as
                // cancelled, which Dispose absorbs.
                await Task.Delay(100, cancellation).ConfigureAwait(false);
            }
        }
    }

    private NamedPipeServerStream CreateServer()
    {
        return new NamedPipeServerStream(
            _pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
            MaxMessageLength,
            MaxMessageLength);
    }

    /// <summary>
    /// Reads one character at a time so nothing past the newline is consumed. 16384 characters plus
    /// a newline are returned, but a 16385th character ends the loop with null. At end of stream it
    /// returns what was read, or null if nothing was read.
    /// </summary>
    private static async Task<string?> ReadBoundedLineAsync(
        StreamReader reader,
        CancellationToken cancellation)
    {
        var builder = new StringBuilder(Math.Min(MaxMessageLength, 1024));
        var buffer = new char[1];
        while (builder.Length <= MaxMessageLength)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(0, 1), cancellation).ConfigureAwait(false);
            if (read == 0)
            {
                return builder.Length == 0 ? null : builder.ToString();
            }

            if (buffer[0] == '\n')
            {
                // A CRLF terminator is accepted by trimming the carriage return.
                return builder.ToString().TrimEnd('\r');
            }

            builder.Append(buffer[0]);
        }

        // The remainder of the peer's stream is not fully consumed, but the
        // pipe is closed as soon as the oversized request is rejected.
        return null;
    }

    /// <summary>
    /// Keeps the rejection reason on one line of at most 240 characters so it fits the one-line
    /// reply format.
    /// </summary>
    private static string SanitizeResponse(string message)
    {
        var oneLine = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return oneLine.Length <= 240 ? oneLine : oneLine[..240];
    }

    public void Dispose()
    {
        _stop.Cancel();
        try
        {
            // Waits at most one second; a cancelled or faulted loop surfaces as
            // AggregateException, which is ignored so the token source still gets disposed.
            _listenTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
        }

        _stop.Dispose();
    }
}
