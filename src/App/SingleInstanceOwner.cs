using System.IO.Pipes;
using System.Text;
using GaldaVio.Core;
using GaldaVio.Diagnostics;
using GaldaVio.Windows;

namespace GaldaVio.App;

/// <summary>
/// One tray per user session. The first launch holds a named mutex for as long as it runs and
/// serves the intent pipe; every later launch finds the mutex taken and hands its command line to
/// that owner over the pipe instead of starting a second tray.
/// </summary>
internal sealed class SingleInstanceOwner : IDisposable
{
    /// <summary>The intent pipe the owner serves; the automation pipe sits beside it.</summary>
    public const string PipeName = "GaldaVio.Pro.Agent";
    private const string MutexName = @"Local\GaldaVio.Pro.Agent.SingleInstance";

    /// <summary>
    /// How long a second launch waits for the owner to take its call: the owner may still be
    /// starting, behind its terms or licence dialog.
    /// </summary>
    private const int ConnectTimeoutMilliseconds = 5000;

    private readonly Mutex _mutex;

    private SingleInstanceOwner(Mutex mutex, bool isOwner)
    {
        _mutex = mutex;
        IsOwner = isOwner;
    }

    public bool IsOwner { get; }

    public static SingleInstanceOwner Acquire()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);
        if (createdNew)
        {
            return new SingleInstanceOwner(mutex, isOwner: true);
        }

        try
        {
            // An owner that ended without letting go leaves the mutex abandoned; the next launch
            // takes it over.
            return new SingleInstanceOwner(mutex, mutex.WaitOne(0));
        }
        catch (AbandonedMutexException)
        {
            return new SingleInstanceOwner(mutex, isOwner: true);
        }
    }

    public static IntentPipeServer CreatePipeServer(Func<CaptureIntent, Task> handler, DiagnosticsJournal diagnostics) =>
        new(PipeName, handler, diagnostics);

    /// <summary>
    /// Sends the intent to the owner and reads its one-line answer: "accepted", or
    /// "rejected:" with the reason.
    /// </summary>
    public static SingleInstanceRouteResult RouteToOwner(CaptureIntent intent)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(ConnectTimeoutMilliseconds);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 512, leaveOpen: true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 512, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(IntentRouter.Serialize(intent));
            var answer = reader.ReadLine();
            if (answer == "accepted")
            {
                return SingleInstanceRouteResult.AcceptedResult;
            }

            return new SingleInstanceRouteResult(
                true,
                false,
                answer is not null && answer.StartsWith("rejected:", StringComparison.Ordinal)
                    ? answer["rejected:".Length..]
                    : "The running GaldaVio instance closed the connection without an answer.");
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return SingleInstanceRouteResult.UnavailableResult;
        }
    }

    public void Dispose()
    {
        if (IsOwner)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
