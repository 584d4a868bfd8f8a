/*
 * Turns one recording timeline event into the bytes the spool stores for it. A type switch picks
 * the event kind, allocates a buffer of that kind's fixed size, and writes each field at a fixed
 * offset. Caption text is the only variable part, so its payload carries a length prefix. Any kind
 * without a case throws, so every new event kind needs its own case here.
 */
using System.Buffers.Binary;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

internal sealed partial class RecordingTimelineSpool
{
    /// <summary>
    /// The payload bytes of one event, the exact layout its decoder reads back: little-endian
    /// integers, doubles as their 64-bit patterns, and unused bytes left zero.
    /// </summary>
    private static byte[] GetPayloadBytes(RecordingTimelineEvent timelineEvent)
    {
        // Every case assigns this buffer or throws, so it is always set before the return.
        byte[] payload;
        switch (timelineEvent)
        {
            case RecordingTimelineMediaClockAnchor anchor:
                payload = new byte[8];
                BinaryPrimitives.WriteInt64LittleEndian(payload, anchor.MediaTime100Nanoseconds);
                break;
            case RecordingTimelineCursorSample cursor:
                payload = new byte[12];
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), cursor.DesktopX);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), cursor.DesktopY);
                // Shape and visibility take one byte each, and bytes 10 and 11 stay zero to fill
                // out the 12 bytes.
                payload[8] = (byte)cursor.Shape;
                payload[9] = cursor.IsVisible ? (byte)1 : (byte)0;
                break;
            case RecordingTimelineMouseButtonEvent button:
                payload = new byte[12];
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), button.DesktopX);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), button.DesktopY);
                payload[8] = (byte)button.Button;
                payload[9] = (byte)button.State;
                break;
            case RecordingTimelineKeystrokeEvent key:
                payload = new byte[12];
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), key.VirtualKey);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), (int)key.Modifiers);
                payload[8] = (byte)key.State;
                break;
            case RecordingTimelineAudioClockAnchor audio:
                // Source is at byte 0 and bytes 1 to 3 are zero. The QPC time is at 4 to 11,
                // frames at 12 to 19, sample rate at 20 to 23 and media time at 24 to 31, and
                // bytes 32 to 39 stay zero.
                payload = new byte[40];
                payload[0] = (byte)audio.Source;
                BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(4, 8), audio.QpcTime100Nanoseconds);
                BinaryPrimitives.WriteUInt64LittleEndian(payload.AsSpan(12, 8), audio.DevicePositionFrames);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(20, 4), audio.SampleRate);
                BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(24, 8), audio.MediaTime100Nanoseconds);
                break;
            case RecordingTimelineZoomKeyframe zoom:
                payload = new byte[32];
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), zoom.DesktopCenterX);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), zoom.DesktopCenterY);
                // The scale is stored as its IEEE 754 bit pattern, so the double round-trips
                // exactly; 2.0, for example, becomes 0x4000000000000000.
                BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(8, 8), BitConverter.DoubleToInt64Bits(zoom.Scale));
                payload[16] = (byte)zoom.Reason;
                payload[17] = (byte)zoom.Easing;
                break;
            case RecordingTimelineCaptionCue caption:
                // The size is 12 plus the encoded byte count. Two UTF-8 bytes give 14: confidence
                // at 0 to 7, the length at 8 to 11 and the text from 12.
                var text = StrictUtf8.GetBytes(caption.Text);
                payload = new byte[12 + text.Length];
                BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(0, 8), BitConverter.DoubleToInt64Bits(caption.Confidence));
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8, 4), text.Length);
                text.CopyTo(payload, 12);
                break;
            case RecordingTimelineSegmentBoundary segment:
                payload = new byte[8];
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), segment.SegmentIndex);
                payload[4] = (byte)segment.Reason;
                break;
            case RecordingTimelineMasterPresentationState master:
                payload = new byte[4];
                payload[0] = (byte)master.BakedPresentation;
                break;
            case RecordingTimelinePresentationIntent intent:
                payload = new byte[4];
                payload[0] = (byte)intent.Presentation;
                break;
            case RecordingTimelineScrollEvent scroll:
                payload = new byte[32];
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), scroll.DesktopX);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), scroll.DesktopY);
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8, 4), scroll.Delta);
                // The flag byte uses bit 0 for a horizontal scroll and bit 1 for a present pane,
                // so a horizontal scroll inside a pane writes 3. Bytes 13 to 15 stay zero and the
                // bounds take 16 to 31.
                payload[12] = (byte)((scroll.Horizontal ? 1 : 0) | (scroll.Pane is null ? 0 : 2));
                WriteBounds(payload.AsSpan(16, 16), scroll.Pane);
                break;
            case RecordingTimelineForegroundWindowEvent window:
                payload = new byte[24];
                // Byte 0 records whether bounds are present. Bytes 1 to 3 stay zero, App sits at 4
                // to 7 and the bounds fill 8 to 23.
                payload[0] = window.Bounds is null ? (byte)0 : (byte)1;
                BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), window.App);
                WriteBounds(payload.AsSpan(8, 16), window.Bounds);
                break;
            default:
                throw new ArgumentException("The recording timeline event kind cannot be spooled.", nameof(timelineEvent));
        }

        return payload;
    }
}
