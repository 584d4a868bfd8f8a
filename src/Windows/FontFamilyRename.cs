/*
 * Parses the font's table directory to find the name and head tables, decodes every name record
 * and prefixes the family-bearing strings, then builds a new name table and appends it to a copy
 * of the font at a four-byte boundary. The name directory entry is pointed at the new table with a
 * fresh checksum, and when a head table exists its whole-file checksum adjustment is recomputed.
 * Rename wraps the parsing and turns out-of-range offsets in malformed input into a null result.
 */
using System.Buffers.Binary;
using System.Text;

namespace GaldaVio.Windows;

/// Renames a font's family in its own name table. Only the family-bearing strings
/// change (name ids 1, 3, 4, 6, 16 and 21; the PostScript name 6 gets the prefix
/// without spaces), and the table is rebuilt and the head checksum corrected, so
/// the file stays valid.
internal static class FontFamilyRename
{
    /// <summary>
    /// Bad offsets or lengths make span slicing throw, and that exception becomes null here.
    /// </summary>
    public static byte[]? Rename(byte[] font, string prefix)
    {
        try { return RenameCore(font, prefix); }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException) { return null; }
    }

    /// The family a renamed font installs under.
    public static string RenamedFamily(string family, string prefix) => $"{prefix} {family}";

    private static byte[]? RenameCore(byte[] font, string prefix)
    {
        // The 12-byte header must be present; the table count is its 16-bit field at offset 4.
        if (font.Length < 12) return null;
        ushort tableCount = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(4));
        int nameDirectory = -1, headDirectory = -1;
        for (int index = 0; index < tableCount; index++)
        {
            // Directory entries are 16 bytes each after the header: tag, then checksum at +4,
            // offset at +8 and length at +12.
            int directory = 12 + 16 * index;
            Span<byte> tag = font.AsSpan(directory, 4);
            if (tag.SequenceEqual("name"u8)) nameDirectory = directory;
            else if (tag.SequenceEqual("head"u8)) headDirectory = directory;
        }
        // A font with no name table yields null; the head table is optional.
        if (nameDirectory < 0) return null;

        int nameOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(nameDirectory + 8));
        int nameLength = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(nameDirectory + 12));
        Span<byte> name = font.AsSpan(nameOffset, nameLength);
        // Only name table format 0 is accepted; any other version yields null.
        if (BinaryPrimitives.ReadUInt16BigEndian(name) != 0) return null;
        ushort recordCount = BinaryPrimitives.ReadUInt16BigEndian(name[2..]);
        ushort stringOffset = BinaryPrimitives.ReadUInt16BigEndian(name[4..]);

        (ushort Platform, ushort Encoding, ushort Language, ushort Id, byte[] Text)[] records = new (ushort, ushort, ushort, ushort, byte[])[recordCount];
        int pool = 0;
        for (int index = 0; index < recordCount; index++)
        {
            Span<byte> record = name.Slice(6 + 12 * index, 12);
            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(record);
            ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
            ushort language = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
            ushort id = BinaryPrimitives.ReadUInt16BigEndian(record[6..]);
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
            ushort offset = BinaryPrimitives.ReadUInt16BigEndian(record[10..]);
            byte[] replacement = Renamed(platform, id, name.Slice(stringOffset + offset, length).ToArray(), prefix);
            // Record lengths are 16-bit fields, so a prefixed string that no longer fits yields
            // null.
            if (replacement.Length > ushort.MaxValue) return null;
            records[index] = (platform, encoding, language, id, replacement);
            pool += replacement.Length;
        }
        int nameTableLength = 6 + 12 * recordCount;
        if (nameTableLength > ushort.MaxValue) return null;
        // The new table is the 6-byte header, the 12-byte records, then a pool holding each
        // record's string separately in record order.
        byte[] nameTable = new byte[nameTableLength + pool];
        BinaryPrimitives.WriteUInt16BigEndian(nameTable.AsSpan(2), recordCount);
        BinaryPrimitives.WriteUInt16BigEndian(nameTable.AsSpan(4), (ushort)nameTableLength);
        int cursor = 0;
        for (int index = 0; index < recordCount; index++)
        {
            (ushort platform, ushort encoding, ushort language, ushort id, byte[] replacement) = records[index];
            // String offsets are also 16-bit, so the running offset is checked before each record
            // is written.
            if (cursor > ushort.MaxValue) return null;
            Span<byte> record = nameTable.AsSpan(6 + 12 * index, 12);
            BinaryPrimitives.WriteUInt16BigEndian(record, platform);
            BinaryPrimitives.WriteUInt16BigEndian(record[2..], encoding);
            BinaryPrimitives.WriteUInt16BigEndian(record[4..], language);
            BinaryPrimitives.WriteUInt16BigEndian(record[6..], id);
            BinaryPrimitives.WriteUInt16BigEndian(record[8..], (ushort)replacement.Length);
            BinaryPrimitives.WriteUInt16BigEndian(record[10..], (ushort)cursor);
            replacement.CopyTo(nameTable, nameTableLength + cursor);
            cursor += replacement.Length;
        }

        // Example: a 1001-byte font places the new table at 1004; the old name bytes stay in the
        // copy, but the directory no longer points to them.
        int newNameOffset = font.Length + 3 & ~3;
        byte[] result = new byte[newNameOffset + (nameTable.Length + 3 & ~3)];
        font.CopyTo(result, 0);
        nameTable.CopyTo(result, newNameOffset);
        // The checksum covers the padded length; the padding bytes are zero because the result
        // array is newly allocated.
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(nameDirectory + 4), Checksum(result.AsSpan(newNameOffset, nameTable.Length + 3 & ~3)));
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(nameDirectory + 8), (uint)newNameOffset);
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(nameDirectory + 12), (uint)nameTable.Length);

        if (headDirectory >= 0)
        {
            int headOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(result.AsSpan(headDirectory + 8));
            // Cleared first because the checksum adjustment field lies inside the file being
            // summed.
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(headOffset + 8), 0);
            // OpenType sets checksumAdjustment to 0xB1B0AFBA minus the sum of the whole file.
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(headOffset + 8), 0xB1B0AFBA - Checksum(result));
        }
        return result;
    }

    private static byte[] Renamed(ushort platform, ushort nameId, byte[] text, string prefix)
    {
        bool family = nameId is 1 or 3 or 4 or 6 or 16 or 21;
        if (!family) return text;
        // Platforms 0 and 3 are decoded as UTF-16 big-endian and platform 1 as Latin-1; strings on
        // other platforms stay unchanged.
        Encoding? encoding = platform switch
        {
            0 or 3 => Encoding.BigEndianUnicode,
            1 => Encoding.Latin1,
            _ => null
        };
        if (encoding is null) return text;
        string original = encoding.GetString(text);
        // Example: prefix "Export Copy" turns family "Sans" into "Export Copy Sans" and PostScript
        // name "Sans-Bold" into "ExportCopySans-Bold".
        return encoding.GetBytes(nameId == 6
            ? $"{prefix.Replace(" ", "", StringComparison.Ordinal)}{original}"
            : $"{prefix} {original}");
    }

    private static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int index = 0;
        // Adds the data as consecutive 32-bit big-endian words.
        for (; index + 4 <= data.Length; index += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(data[index..]);
        if (index < data.Length)
        {
            // Trailing bytes that do not fill a word are copied into the start of a four-byte
            // buffer and added as one more word.
            Span<byte> tail = stackalloc byte[4];
            data[index..].CopyTo(tail);
            sum += BinaryPrimitives.ReadUInt32BigEndian(tail);
        }
        return sum;
    }
}
