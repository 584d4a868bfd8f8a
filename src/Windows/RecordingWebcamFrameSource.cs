/*
 * Supplies webcam frames for a recording from its separate webcam track, keeping one decoder open
 * across calls. Each Read resolves the track path; when it changes, the decoder closes and the
 * file's existence is checked again. Frames are decoded forward, and a seek happens only when time
 * goes backwards or after a failed read. An InvalidOperationException records where the track
 * ends, so later times at or past that point return null without decoding. Read and media errors
 * mark the track unavailable until a different path is passed.
 */
namespace GaldaVio.Windows;

using GaldaVio.Core;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;

/// <summary>Decodes the independent webcam track with the same software editor reader as the screen track.</summary>
internal sealed class RecordingWebcamFrameSource : IDisposable
{
    private readonly int _maximumWidth;
    private readonly int _maximumHeight;
    private string? _path;
    private bool _unavailable;
    private MediaFoundationRecordingReader.PreviewDecoder? _decoder;
    private RecordingPreviewFrame? _last;
    private bool _needsSeek;
    /// <summary>
    /// Source time in 100-ns units from which Read returns null; long.MaxValue means no end has
    /// been found yet.
    /// </summary>
    private long _end = long.MaxValue;

    public RecordingWebcamFrameSource(int maximumWidth, int maximumHeight)
    {
        _maximumWidth = maximumWidth;
        _maximumHeight = maximumHeight;
    }

    public static bool Exists(string? recordingPath)
        => !string.IsNullOrEmpty(recordingPath) && File.Exists(RecordingWebcamTrack.PathFor(recordingPath));

    public RecordingPreviewFrame? Read(string? recordingPath, long sourceTime100Nanoseconds, CancellationToken cancellation)
    {
        string next = RecordingWebcamTrack.PathFor(recordingPath!);
        if (!string.Equals(next, _path, StringComparison.OrdinalIgnoreCase))
        {
            Close();
            _path = next;
            _unavailable = !File.Exists(next);
        }
        if (_unavailable || sourceTime100Nanoseconds >= _end) return null;

        try
        {
            _decoder ??= MediaFoundationRecordingReader.OpenPreviewDecoder(next, _maximumWidth, _maximumHeight, allowHardware: false);
            // Seek after a failed read or when the request is earlier than the last frame, e.g.
            // last frame at 5,000,000 and request at 3,000,000; otherwise the decoder reads
            // forward.
            bool seek = _needsSeek || _last is not null && sourceTime100Nanoseconds < _last.Timestamp100Nanoseconds;
            _last = _decoder.ReadFrame(Math.Max(0, sourceTime100Nanoseconds), seek, cancellation);
            _needsSeek = false;
            return _last;
        }
        catch (InvalidOperationException) when (!cancellation.IsCancellationRequested)
        {
            // The track ends short of the screen; remember that so the rest of the timeline does not re-decode to find out.
            _end = Math.Min(_end, Math.Max(0, sourceTime100Nanoseconds));
            _needsSeek = true;
            _last = null;
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or COMException or SharpGen.Runtime.SharpGenException)
        {
            Close();
            _unavailable = true;
            return null;
        }
    }

    private void Close()
    {
        _decoder?.Dispose();
        _decoder = null;
        _last = null;
        // Resetting the end lets a newly opened track be read at any time.
        _end = long.MaxValue;
        _needsSeek = false;
    }

    public void Dispose() => Close();
}
