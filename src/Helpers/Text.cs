/*
 * String helpers: angle-bracket escaping for save strings, newline joining and UTF-16 conversions,
 * plus Compact and Expand, which turn a string into gzip-compressed Base64 text and back. Compact
 * encodes with ToUnicodeByteArray and Expand decodes with FromUnicodeByteArray, so both sides
 * agree on little-endian UTF-16. The result is compressed, not encrypted.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers
{
    public static class Text
    {
        //////////////////////////////////////////////////////////////////////////
        /// SaveString
        public static string EscapeSaveString(string str)
        {
            StringBuilder escapedString = new StringBuilder(str);

            // A null str gives an empty builder, so null comes back as an empty string.
            bool hasValidContent = !string.IsNullOrEmpty(str);

            if (hasValidContent == true)
            {
                /// The first character to escape must be '&' as it is used as escaping character itself.
                escapedString = escapedString.Replace("&", "&amp;");
                escapedString = escapedString.Replace("<", "&lt;");
                escapedString = escapedString.Replace(">", "&gt;");
                // Example: a<b,c becomes a&lt;b&#45;c.
                escapedString = escapedString.Replace(",", "&#45;");
                escapedString = escapedString.Replace("\r", "&#0d;");
                escapedString = escapedString.Replace("\n", "&#0a;");
            }

            return escapedString.ToString();
        }

        public static string UnescapeSaveString(string str)
        {
            StringBuilder unescapedString = new StringBuilder(str);

            bool hasValidContent = !string.IsNullOrEmpty(str);

            if (hasValidContent == true)
            {
                // Entities are replaced in the reverse order of escaping, with &amp; last, so a
                // literal "&lt;" stored as &amp;lt; is restored as "&lt;".
                unescapedString = unescapedString.Replace("&#0a;", "\n");
                unescapedString = unescapedString.Replace("&#0d;", "\r");
                unescapedString = unescapedString.Replace("&#45;", ",");
                unescapedString = unescapedString.Replace("&gt;", ">");
                unescapedString = unescapedString.Replace("&lt;", "<");
                unescapedString = unescapedString.Replace("&amp;", "&");
            }

            return unescapedString.ToString();
        }

        public static void AppendSaveString(ref StringBuilder save, string str)
        {
            if (null == save)
            {
                throw new ArgumentNullException("save", "save must not be null.");
            }

            if (null == str)
            {
                str = string.Empty;
            }

            // Escaping has removed every raw < and >, so the brackets mark the value's bounds; a
            // null str is written as <>.
            save.Append("<");
            save.Append(EscapeSaveString(str));
            save.Append(">");
        }

        public static void AppendWithNewline(ref string message, string newMessage)
        {
            // Both strings must be non-null; the newline goes in only when both parts are
            // non-empty.
            if (0 == message.Length)
            {
                message = newMessage;
            }
            else if (0 != newMessage.Length)
            {
                message = message.Insert(message.Length, System.Environment.NewLine);
                message = message.Insert(message.Length, newMessage);
            }
        }

        /// <summary>
        /// Returns the unicode byte array ⦋in memory unicode presentation⦌ from the given string.
        /// It is a helper function to convert a string into its
        /// in memory unicode presentation. ⦋Because .NET string characters are of type char and
        /// this is by default in synce with the in memory unicode presentation, it is save to
        /// simple cast the char array into an unsigned byte array.⦋
        /// </summary>
        /// <param name="characters"></param>
        public static byte[] ToUnicodeByteArray(string characters)
        {
            // Little-endian with no byte-order mark in the output; invalid surrogates throw.
            UnicodeEncoding encoding = new UnicodeEncoding(false, true, true);

            return encoding.GetBytes(characters);
        }

        /// <summary>
        /// Returns the string with the unicode encoding from the given byte array.
        /// It is a helper function to convert a unicode byte array into a string. It uses .NET UnicodeEncoding with
        /// active useMarker and throwOnInvalidCharacters.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="length"></param>
        public static string FromUnicodeByteArray(byte[] bytes, int length)
        {
            UnicodeEncoding encoding = new UnicodeEncoding(false, true, true);

            // Decodes only the first length bytes and throws on invalid sequences.
            return encoding.GetString(bytes, 0, length);
        }

    //////////////////////////////////////////////////////////////////////////////
    /// Conpressing string

        /// <summary>
        /// Compresses and convert a string to base64 string
        /// compress and encode any kind of string length (chars)
        /// result is not encrypted (can be read in RAW-format)
        /// </summary>
        /// <param name="source">string to compress</param>
        /// <returns>compressed string</returns>
        public static String Compact(String source)
        {
            try
            {
                byte[] memoryStreamCompressed;
                using (MemoryStream memoryStreamToCompress = new MemoryStream())
                {
                    // leaveOpen true keeps the memory stream usable after the gzip stream is
                    // disposed. Disposing writes gzip's final block, so ToArray must come after
                    // this inner using ends, or the output would be cut short.
                    using (GZipStream gZipStream = new GZipStream(memoryStreamToCompress, CompressionMode.Compress, true))
                    {
                        // A null source makes GetBytes throw; like any failure here it is logged
                        // and rethrown.
                        byte[] sourceAsByteArray = ToUnicodeByteArray(source);
                        gZipStream.Write(sourceAsByteArray, 0, sourceAsByteArray.Length);
                    }
                    memoryStreamCompressed = memoryStreamToCompress.ToArray();
                }

                // InsertLineBreaks breaks the Base64 text every 76 characters;
                // Convert.FromBase64String skips that whitespace, so Expand accepts it.
                return Convert.ToBase64String(memoryStreamCompressed, Base64FormattingOptions.InsertLineBreaks);
            }
            catch (Exception e)
            {
                Log.Logger.Fatal("Can't compress the string. Exception: {0}.", e.Message);
                Log.Logger.Fatal("Stack trace: {0}", Logging.Log.FullStackTrace(e));
                throw;
            }
        }

        /// <summary>
        /// Expand and convert a base64 string to uncompressed string
        /// </summary>
        /// <param name="source">compressed string to expand</param>
        /// <returns>uncompressed string</returns>
        public static String Expand(String source)
        {
            try
            {
                // The output buffer starts at 30720 bytes and grows by one read-buffer size
                // whenever the next full chunk would not fit. After seven full reads holding 28672
                // bytes, 28672 + 4096 exceeds 30720, so it grows to 34816.
                const int BUFFER_LENGTH = 30 * 1024;
                const int READ_BUFFER_LENGTH = 4 * 1024;
                byte[] uncompressedData = new byte[BUFFER_LENGTH];
                int uncompressedDataLength = 0;
                byte[] outDecodeBase64 = Convert.FromBase64String(source);
                using (MemoryStream memoryStreamToExpand = new MemoryStream(outDecodeBase64, false))
                {
                    using (GZipStream gUnZipStream = new GZipStream(memoryStreamToExpand, CompressionMode.Decompress))
                    {
                        while (true)
                        {
                            Byte[] readBuffer = new Byte[READ_BUFFER_LENGTH];
                            int bytesRead = gUnZipStream.Read(readBuffer, 0, readBuffer.Length);
                            if (0 == bytesRead)
                            {
                                break;
                            }

                            if ((uncompressedDataLength + readBuffer.Length) > uncompressedData.Length)
                            {
                                byte[] uncompressedDataNew = new byte[uncompressedData.Length + readBuffer.Length];
                                uncompressedData.CopyTo(uncompressedDataNew, 0);
                                uncompressedData = uncompressedDataNew;
                            }

                            // The whole 4 KB buffer is copied, but the length advances only by
                            // bytesRead, so bytes past the real data are overwritten by the next
                            // copy and never decoded.
                            readBuffer.CopyTo(uncompressedData, uncompressedDataLength);
                            uncompressedDataLength += bytesRead;
                        }
                    }

                    // Decodes only the filled part, so the buffer's spare capacity never reaches
                    // the string.
                    return FromUnicodeByteArray(uncompressedData, uncompressedDataLength);
                }
            }
            catch (Exception e)
            {
                Log.Logger.Fatal("Can't expand the string. Exception: {0}.", e.Message);
                Log.Logger.Fatal("Stack trace: {0}", Logging.Log.FullStackTrace(e));
                throw;
            }
        }
    }
}
