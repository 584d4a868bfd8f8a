/*
 * Reads the header of a RIFF/WAVE file through a random-access handle and hands that handle to a
 * PcmWavFile, together with the format, the data chunk's offset and its frame count. On any
 * failure the handle is disposed before the exception goes on.
 */
using System.Buffers.Binary;

namespace GaldaVio.Windows;

internal sealed partial class PcmWavFile
{
    /// <summary>
    /// Opens a 16-bit PCM WAV for positional reads. The chunks are walked to find "fmt " and
    /// "data"; a data size left at 0 or 0xFFFFFFFF by a writer that never patched it is taken
    /// to run to the end of the file.
    /// </summary>
    public static PcmWavFile Open(string path)
    {
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.RandomAccess);
        try
        {
            var length = RandomAccess.GetLength(handle);
            Span<byte> header = stackalloc byte[12];
            // The first 12 bytes must be "RIFF", a size, then "WAVE"; a file shorter than that
            // also fails here.
            if (RandomAccess.Read(handle, header, 0) < 12 || !header[..4].SequenceEqual("RIFF"u8) || !header[8..12].SequenceEqual("WAVE"u8))
            {
                throw new InvalidDataException("The file is not a WAV file.");
            }

            int sampleRate = 0, channels = 0, bits = 0;
            long position = 12;
            Span<byte> chunk = stackalloc byte[8];
            Span<byte> format = stackalloc byte[16];
            // The walk stops when no full 8-byte chunk header fits, and reaching the end without a
            // data chunk falls through to the throw below.
            while (position + 8 <= length)
            {
                if (RandomAccess.Read(handle, chunk, position) < 8) break;
                var size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
                var data = position + 8;
                if (chunk[..4].SequenceEqual("fmt "u8))
                {
                    // Tag 1 is plain PCM and 0xFFFE the extensible form; only 16-bit audio with at
                    // least one channel and a positive rate passes.
                    if (size < 16 || RandomAccess.Read(handle, format, data) < 16) break;
                    var tag = BinaryPrimitives.ReadUInt16LittleEndian(format);
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(format[2..]);
                    sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(format[4..]);
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(format[14..]);
                    if ((tag != 1 && tag != 0xFFFE) || bits != 16 || channels <= 0 || sampleRate <= 0)
                    {
                        throw new NotSupportedException("Only 16-bit PCM WAV audio is supported.");
                    }
                }
                else if (chunk[..4].SequenceEqual("data"u8))
                {
                    // A data chunk before any "fmt " chunk leaves channels at 0, so the walk stops
                    // and the file is rejected.
                    if (channels == 0) break;
                    // A stated size is also cut to what the file holds. Example: data at offset 44
                    // in a 1000-byte file with size 0 gives 956 bytes, and stereo is 4 bytes a
                    // frame, so 239 frames.
                    var bytes = size is 0 or uint.MaxValue ? length - data : Math.Min(size, length - data);
                    return new PcmWavFile(handle, sampleRate, channels, data, bytes / (channels * 2));
                }

                // Chunks are padded to an even size.
                position = data + size + (size & 1);
            }

            throw new InvalidDataException("The WAV file has no PCM data.");
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }
}
