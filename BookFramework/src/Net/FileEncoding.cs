/*
 * Guesses the text encoding of a file from its first line, meaning the bytes before the first
 * carriage return. It falls back to Shift_JIS when the file is missing, that line is empty or no
 * guess is made. GetEncoding tests in order: control bytes decide between UTF-16 and no answer,
 * then escape sequences, then the scores from the three Count methods, where only a strictly
 * greatest score picks an encoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BookFramework.Net;

public static class FileEncoding
{
    public static Encoding GetFileEncoding(string infile)
    {
        return !File.Exists(infile) ? ShiftJIS : GetFirstLineEncoding(File.ReadAllBytes(infile));
    }

    public static Encoding GetFirstLineEncoding(IEnumerable<byte> fileBuffer)
    {
        // A file with only LF line ends has no 0x0D, so the whole file is examined.
        var firstLine = fileBuffer.TakeWhile(c => c != 0x0D /*'\r'*/).ToArray();
        return firstLine.Length == 0 ? ShiftJIS : (GetEncoding(firstLine) ?? ShiftJIS);
    }

    private static Encoding GetEncoding(byte[] bytes)
    {
        var controllCode = 0;
        var nulls = 0;
        for (var n = 0; n < bytes.Length; n++)
        {
            if (bytes[n] <= 0x06 || bytes[n] == 0x7F || bytes[n] == 0xFF)
            {
                controllCode++;
                // A zero byte counts as a null only when it is not the last byte and follows a
                // byte at or below 0x7F; FF FE 41 00 42 00 gives one such null and returns UTF-16
                // little-endian.
                if (bytes.Length - 1 > n && bytes[n] == 0x00)
                {
                    if (n > 0 && bytes[n - 1] <= 0x7F)
                    {
                        nulls++;
                    }
                }
            }
        }

        // Any control byte ends detection here, so a line with control bytes but none of those
        // nulls gives null and the caller's Shift_JIS fallback.
        if (controllCode > 0)
        {
            return nulls > 0 ? Encoding.Unicode : null;
        }
        //UTF-7 aren't detected at this time

        for (var n = 0; n < bytes.Length - 1; n++)
        {
            // Escape bytes are checked before scoring; each listed follow-up sequence returns code
            // page 50220, and the Length checks keep every lookahead inside the array.
            if (bytes[n] == 0x1B)
            {
                var target = bytes[n + 1];
                if ((target & 0x80) != 0)
                {
                    return Encoding.ASCII;
                }

                if (bytes.Length - 2 > n && target == 0x24 && bytes[n + 2] == 0x40) { return Encoding.GetEncoding(50220); }
                if (bytes.Length - 2 > n && target == 0x24 && bytes[n + 2] == 0x42) { return Encoding.GetEncoding(50220); }
                if (bytes.Length - 5 > n && target == 0x26 && bytes[n + 2] == 0x40 && bytes[n + 3] == 0x1B && bytes[n + 4] == 0x24 && bytes[n + 5] == 0x42) { return Encoding.GetEncoding(50220); }
                if (bytes.Length - 3 > n && target == 0x24 && bytes[n + 2] == 0x28 && bytes[n + 3] == 0x44) { return Encoding.GetEncoding(50220); }
                if (bytes.Length - 2 > n && target == 0x28 && (bytes[n + 2] == 0x42 || bytes[n + 2] == 0x4A)) { return Encoding.GetEncoding(50220); }
                if (bytes.Length - 2 > n && target == 0x28 && bytes[n + 2] == 0x49) { return Encoding.GetEncoding(50220); }
            }
        }

        var sjisCharCount = CountSJISChar(bytes);
        var eucCharCount = CountEUCChar(bytes);
        var utf8CharCount = CountUTF8Char(bytes);

        // A line of plain ASCII letters scores 0 everywhere, so the tie yields null; 82 A0 scores
        // 2 for Shift_JIS and 0 for the others.
        return eucCharCount > sjisCharCount && eucCharCount > utf8CharCount ?
            Encoding.GetEncoding(51932) : sjisCharCount > eucCharCount && sjisCharCount > utf8CharCount ?
                Encoding.GetEncoding(932) : utf8CharCount > eucCharCount && utf8CharCount > sjisCharCount ?
                    Encoding.UTF8 : null;
    }

    private static int CountSJISChar(byte[] bytes)
    {
        var count = 0;
        // The loop stops one byte early, so a trailing lone byte never starts a pair, and a
        // matched pair skips its trail byte.
        for (var n = 0; n < bytes.Length - 1; n++)
        {
            var c1 = bytes[n];
            var c2 = bytes[n + 1];
            if ((c1 is >= 0x81 and <= 0x9f) || (c1 is >= 0xe0 and <= 0xfc))
            {
                if ((c2 is >= 0x40 and <= 0x7e) || (c2 is >= 0x80 and <= 0xfc))
                {
                    count += 2;
                    n++;
                }
            }
        }
        return count;
    }

    private static int CountEUCChar(byte[] bytes)
    {
        var count = 0;
        for (var n = 0; n < bytes.Length - 1; n++)
        {
            var c1 = bytes[n];
            var c2 = bytes[n + 1];
            // Counts two-byte JIS X 0208 pairs and 0x8E half-width kana as 2, and 0x8F (JIS X 0212)
            // followed by two high bytes as 3.
            if ((c1 is >= 0xa1 and <= 0xfe && c2 is >= 0xa1 and <= 0xfe) ||
                (c1 == 0x8e && c2 is >= 0xa1 and <= 0xdf))
            {
                count += 2;
                n++;
            }
            else if (bytes.Length - 2 > n && c1 == 0x8f && c2 is >= 0xa1 and <= 0xfe
                                          && bytes[n + 2] is >= 0xa1 and <= 0xfe)
            {
                // This is reached only when the pair test failed, and the Length check keeps n + 2
                // in range; 8F A1 A1 adds 3.
                count += 3;
                n += 2;
            }
        }
        return count;
    }

    private static int CountUTF8Char(byte[] bytes)
    {
        var count = 0;
        for (var n = 0; n < bytes.Length - 1; n++)
        {
            var c1 = bytes[n];
            var c2 = bytes[n + 1];
            // Only the two- and three-byte lead forms are scored; four-byte sequences and stray
            // continuation bytes add nothing.
            if ((c1 is >= 0xc0 and <= 0xdf) && (c2 is >= 0x80 and <= 0xbf))
            {
                count += 2;
                n++;
            }
            else if (bytes.Length - 2 > n && c1 is >= 0xe0 and <= 0xef && c2 is >= 0x80 and <= 0xbf
                                          && bytes[n + 2] is >= 0x80 and <= 0xbf)
            {
                count += 3;
                n += 2;
            }
        }
        return count;
    }

    /// <summary>
    /// The encoding is fetched by name once, when the type is initialised, and shared by every
    /// fallback.
    /// </summary>
    private static readonly Encoding ShiftJIS = Encoding.GetEncoding("Shift_JIS");
}
