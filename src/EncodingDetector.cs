/*
 * Works out a text file's encoding, first from a byte order mark at its start and otherwise from
 * an XML declaration or HTML meta charset in its decoded text. The replacement code calls
 * DetectBomEncoding first and, only when that returns null, reads the file as UTF-8 and passes the
 * text to DetectTextEncoding, which tries the XML rule before the HTML one. Every method is static
 * and returns null when it finds nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace grx
{
    internal sealed class EncodingDetector
    {
        private EncodingDetector() { }

        /// <summary>
        /// Matches up to the first four bytes against the UTF-8, UTF-32 and UTF-16 marks; each
        /// encoding returned is built to write its mark again when the file is rewritten.
        /// </summary>
        internal static Encoding DetectBomEncoding(string fileName)
        {
            if (!File.Exists(fileName))
                return null;

            int bomSize;
            byte[] bom = new byte[4];

            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A file shorter than four bytes fills only part of the buffer and the rest stays
                // zero, which is why the three- and four-byte tests also check bomSize.
                bomSize = Convert.ToInt32(fs.Length > 4 ? 4 : fs.Length);

                if (!fs.CanSeek)
                    return null;

                fs.Read(bom, 0, bomSize);
            }

            if (bomSize < 2)
                return null;

            if (bomSize > 2 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
                return new UTF8Encoding(true);

            // FF FE is also how a little-endian UTF-32 mark starts, so that mark is tested first.
            if (bomSize > 3 && bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0x00 && bom[3] == 0x00)
                return new UTF32Encoding(false, true);

            if (bom[0] == 0xFF && bom[1] == 0xFE)
                return new UnicodeEncoding(false, true);

            if (bom[0] == 0xFE && bom[1] == 0xFF)
                return new UnicodeEncoding(true, true);

            if (bomSize > 3 && bom[0] == 0x00 && bom[1] == 0x00 && bom[2] == 0xFE && bom[3] == 0xFF)
                return new UTF32Encoding(true, true);

            return null;
        }

        internal static Encoding DetectTextEncoding(string text)
        {
            Encoding result = DetectXmlEncoding(text);
            if (result == null)
                result = DetectHtmlEncoding(text);
            // A declared UTF-8 becomes UTF-8 without a mark, so the rewritten file gains no byte
            // order mark.
            if (result != null && result.CodePage == 65001)
                result = new UTF8Encoding(false);
            return result;
        }

        internal static Encoding DetectXmlEncoding(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            // The lazy [^<]*? takes the first quoted encoding value after the declaration start,
            // e.g. encoding="windows-1251" yields the name windows-1251.
            Regex regex = new Regex(@"<?xml [^<]*?encoding=[""']([^""']+)");

            Match match = regex.Match(text.Substring(0, text.Length > 1000 ? 1000 : text.Length));

            try
            {
                // GetEncoding throws for a name it doesn't know, and both exceptions are swallowed
                // so an unknown name gives null.
                if (match.Success)
                    return Encoding.GetEncoding(match.Groups[1].Value);
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            return null;
        }

        internal static Encoding DetectHtmlEncoding(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            // The charset value may be quoted and runs up to the next quote, space or '>', so a
            // bare attribute ends with its value.
            Regex regex = new Regex(@"<meta [^<]*?charset=[""']?([^""'\s>]+)");
            Match match = regex.Match(text.Substring(0, text.Length > 1000 ? 1000 : text.Length));
            try
            {
                if (match.Success)
                    return Encoding.GetEncoding(match.Groups[1].Value);
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            return null;
        }
    }
}
