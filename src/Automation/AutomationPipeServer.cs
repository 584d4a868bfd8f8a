/*
 * Answers automation requests over a named pipe, one JSON line in and one JSON line out per
 * connection. A listener loop takes a semaphore slot, waits for a client, and then hands the
 * connected stream to a background handler. The handler reads a bounded line, passes a valid
 * request to the service, writes the reply and returns the slot. Dispose cancels the loop before
 * it disposes the semaphore.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace GaldaVio.Automation;

internal sealed class AutomationPipeServer : IDisposable
{
    /// <summary>
    /// Serves as both the semaphore count and the pipe's maximum server instances, so the listener
    /// stays within the instance limit it passes to the pipe.
    /// </summary>
    private const int MaximumConnections = 4;
    private const int BufferSize = 0x10000;
    private const string PipeName = "GaldaVio.Pro.Agent.Automation";
    /// <summary>
    /// Checked against the character count of the line, not its UTF-8 byte length.
    /// </summary>
    private const int MaximumMessageBytes = 1024 * 1024;
    private readonly AutomationService _service;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _connections = new(MaximumConnections, MaximumConnections);
    private Task? _listenTask;

    public AutomationPipeServer(AutomationService service)
    {
        _service = service;
    }

    public void Start()
    {
        _listenTask = ListenAsync(_stop.Token);
    }

    private async Task ListenAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            NamedPipeServerStream? server = null;
            var ownsConnectionSlot = false;
            try
            {
                // Bound concurrent requests; each pipe instance serves
                // exactly one request/response exchange.
                await _connections.WaitAsync(cancellation).ConfigureAwait(false);
                // Set only after the wait succeeds, so the finally block releases only a slot this
                // iteration actually took.
                ownsConnectionSlot = true;
                server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    MaximumConnections,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly, BufferSize, BufferSize);
                await server.WaitForConnectionAsync(cancellation).ConfigureAwait(false);
                // This call is not awaited, and the handler disposes the stream and releases the
                // slot itself. Clearing both here stops the finally block from closing or
                // releasing them a second time.
                ServeAsync(server, cancellation);
                server = null;
                ownsConnectionSlot = false;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                break;
            }
            catch (IOException)
            {
                // Another connection won the race. Recreate and continue.
                if (!cancellation.IsCancellationRequested)
                {
                    await Task.Delay(100, cancellation).ConfigureAwait(false);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // GUI process teardown closed the pipe endpoint.
                break;
            }
            finally
            {
                server?.Dispose();
                if (ownsConnectionSlot)
                {
                    _connections.Release();
                }
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream server, CancellationToken cancellation)
    {
        try
        {
            using var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true);
            // UTF8Encoding(false) writes no byte-order mark, and AutoFlush sends the reply as soon
            // as the line is written.
            await using var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            var line = await ReadBoundedLineAsync(reader, cancellation).ConfigureAwait(false);
            AutomationResponse response;
            // A null line means the client closed without sending anything or exceeded the limit,
            // so no id is known and 0 is used.
            if (line is null)
            {
                response = AutomationResponse.Failure(0, "message-size", "The request was empty or longer than 1 MB.");
            }
            else
            {
                AutomationRequest? request = null;
                // Malformed JSON leaves request null, which leads to the bad-request reply below.
                try { request = JsonSerializer.Deserialize<AutomationRequest>(line, AutomationJson.Options); }
                catch (JsonException) { }
                response = request is null || string.IsNullOrWhiteSpace(request.Method) || string.IsNullOrWhiteSpace(request.Session)
                    ? AutomationResponse.Failure(0, "bad-request", "The request must be one JSON object with id, session, client and method.")
                    : await _service.HandleAsync(request, cancellation).ConfigureAwait(false);
            }
            await writer.WriteLineAsync(JsonSerializer.Serialize(response, AutomationJson.Options)).ConfigureAwait(false);
            // Blocks until the client has read the reply, so disposing the pipe in finally does
            // not cut it off.
            server.WaitForPipeDrain();
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (IOException) { }
        finally
        {
            await server.DisposeAsync().ConfigureAwait(false);
            // Dispose may already have disposed the semaphore while this handler was still
            // running.
            try { _connections.Release(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Reads one character at a time and stops at the first newline. Carriage returns are dropped,
    /// so CRLF and LF give the same text. For example, 1,048,576 characters followed by a newline
    /// are returned, but a 1,048,577th character ends the loop with null.
    /// </summary>
    private static async Task<string?> ReadBoundedLineAsync(StreamReader reader, CancellationToken cancellation)
    {
        var builder = new StringBuilder(1024);
        var buffer = new char[1];
        while (builder.Length <= MaximumMessageBytes)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(0, 1), cancellation).ConfigureAwait(false);
            if (read == 0)
            {
                // At end of stream, text without a trailing newline still counts as a complete
                // line.
                return builder.Length == 0 ? null : builder.ToString();
            }
            if (buffer[0] == '\n')
            {
                return builder.ToString();
            }
            if (buffer[0] != '\r')
            {
                builder.Append(buffer[0]);
            }
        }
        return null;
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most one second, and a handler still serving a client is not awaited.
        try { _listenTask?.Wait(TimeSpan.FromSeconds(1)); }
        catch (AggregateException) { }
        _stop.Dispose();
        _connections.Dispose();
    }
}
