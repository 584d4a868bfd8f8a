// Stands in for the unserved Vortice.MediaFoundation package: source reader stream indices and
// flags, and the interlace mode (values from mfreadwrite.h and mfobjects.h).
namespace Vortice.MediaFoundation;

public static class SourceReaderIndex
{
    public const int FirstVideoStream = unchecked((int)0xFFFFFFFC);
    public const int FirstAudioStream = unchecked((int)0xFFFFFFFD);
    public const int AllStreams = unchecked((int)0xFFFFFFFE);
    public const int MediaSource = unchecked((int)0xFFFFFFFF);
}

[Flags]
public enum SourceReaderControlFlag { None = 0, Drain = 1 }

[Flags]
public enum SourceReaderFlag
{
    None = 0, Error = 0x1, EndOfStream = 0x2, NewStream = 0x4, NativeMediaTypeChanged = 0x10,
    CurrentMediaTypeChanged = 0x20, StreamTick = 0x100, AllEffectsRemoved = 0x200
}

public enum VideoInterlaceMode { Unknown = 0, Progressive = 2 }
