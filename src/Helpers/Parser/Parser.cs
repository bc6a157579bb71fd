/*
 * String helpers: pulling a name=value pair out of a command-line style string, and an escaping
 * scheme that makes text safe to place between angle brackets in a save string where commas,
 * brackets and line breaks would otherwise clash. It also joins messages with newlines and
 * converts between strings and UTF-16 little-endian bytes. UnescapeSaveString undoes
 * EscapeSaveString, and AppendSaveString builds on EscapeSaveString.
 */
using System;
using System.Linq;
using System.Text;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.Parser
{
    public static class Parser
    {
        /// <summary>
        /// Gets information from a string in the form "... name = "Information" ..."
        /// </summary>
        /// <param name="requestedProperty"></param>
        /// <param name="strToParse"></param>
        /// <returns></returns>
        public static string GetPropertyFromString(string requestedProperty, string strToParse)
        {
            string info = string.Empty;
            try
            {
                // Null or empty arguments skip parsing and return the empty string.
                if (!string.IsNullOrEmpty(requestedProperty) && !string.IsNullOrEmpty(strToParse))
                {
                    //start parsing
                    strToParse.Trim();

                    string equationSign = "=";
                    string quatationMark = "\"";
                    // The name must be followed directly by "=" with no spaces, and the first
                    // occurrence anywhere is used, so a request for "name" also matches inside
                    // "filename=".
                    String strToSearch = requestedProperty + equationSign;
                    if (0 > strToParse.IndexOf(strToSearch)) return info;
                    // This is the index of the "=" itself. Example: in a=1 name="Hello World" b=2
                    // the search finds name= at 4, so this is 8; the character at 9 is a quote,
                    // the value starts at 10, and the closing quote at 21 gives Hello World.
                    Int32 startOfRequestedProperty = strToParse.IndexOf(strToSearch) + requestedProperty.Length;
                    String nextSigns = strToParse.Substring(startOfRequestedProperty + equationSign.Length, 1);
                    if (nextSigns.Equals(quatationMark))
                    {
                        //get value between quatation marks
                        Int32 startPosRequestedValue = startOfRequestedProperty + equationSign.Length + quatationMark.Length;
                        Int32 endPosRequestedValue   = strToParse.IndexOf(quatationMark, startPosRequestedValue);
                        info = strToParse.Substring(startPosRequestedValue, endPosRequestedValue - startPosRequestedValue);
                    }
                    else
                    {
                        //word begins immediatly. Find next space
                        Int32 startPosRequestedValue = startOfRequestedProperty + equationSign.Length;
                        // The search for the ending space starts one past the value's first
                        // character, so name=abc def yields abc; with no later space the value
                        // runs to the end of the string.
                        Int32 endPosRequestedValue   = strToParse.IndexOf(" ", startPosRequestedValue + 1);
                        if (0 > endPosRequestedValue) endPosRequestedValue = strToParse.Length;
                        info = strToParse.Substring(startPosRequestedValue, endPosRequestedValue - startPosRequestedValue);
                    }
                    // The final trims strip surrounding whitespace and any double quotes left at
                    // either end.
                    char[] charsToTrim = { '"' };
                    info = info.Trim();
                    info = info.Trim(charsToTrim);
                    //we have our info
                    Log.Logger.Trace("Property with name \"{0}\" found - Value is: \"{1}\"", requestedProperty, info);
                }
            }
            catch(Exception e)
            {
                // Index errors, such as "=" as the very last character or a missing closing quote,
                // land here and produce the empty string instead of an exception.
                Log.Logger.Error("Failed to get Property fron String");
                Log.Logger.Error("{0}", e.Message);
                return string.Empty;
            }
            return info;
        }

        //////////////////////////////////////////////////////////////////////////
        /// SaveString
        public static string EscapeSaveString(string str)
        {
            // A null str gives an empty builder, so null comes back as an empty string.
            StringBuilder escapedString = new StringBuilder(str);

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
                // Entities are replaced in the reverse order of escaping, with &amp; last, so text
                // that was literally "&lt;" (stored as &amp;lt;) comes back as "&lt;" and not "<".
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

            // Escaping has removed every raw < and >, so the brackets mark each value's bounds
            // unambiguously; a null str is written as <>.
            save.Append("<");
            save.Append(EscapeSaveString(str));
            save.Append(">");
        }

        public static void AppendWithNewline(ref string message, string newMessage)
        {
            // Both strings must be non-null. An empty message is simply replaced, and the newline
            // is added only when both parts are non-empty, so appending "", "a" and "b" in turn
            // gives a, a newline, then b.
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
        ///
        /// It is a helper function to convert a string into its
        /// in memory unicode presentation. ⦋Because .NET string characters are of type char and
        /// this is by default in synce with the in memory unicode presentation, it is save to 
        /// simple cast the char array into an unsigned byte array.⦋
        /// </summary>
        /// <param name="characters"></param>
        public static byte[] ToUnicodeByteArray(string characters)
        {
            // Output is little-endian and, since GetBytes does not emit the preamble, has no
            // byte-order mark; invalid surrogates throw instead of being replaced. "hi" gives the
            // four bytes 68 00 69 00.
            UnicodeEncoding encoding = new UnicodeEncoding(false, true, true);

            return encoding.GetBytes(characters);
        }

        /// <summary>
        /// Returns the string with the unicode encoding from the given byte array. 
        ///
        /// It is a helper function to convert a unicode byte array into a string. It uses .NET UnicodeEncoding with
        /// active useMarker and throwOnInvalidCharacters.
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="length"></param>
        public static string FromUnicodeByteArray(byte[] bytes, int length)
        {
          UnicodeEncoding encoding = new UnicodeEncoding(false, true, true);

          // Only the first length bytes are decoded, and invalid sequences throw rather than
          // becoming replacement characters.
          return encoding.GetString(bytes, 0, length);
        }
    }
}
