/*
 * Provides string helpers for HTML encoding and for handing a string's contents to code that reads
 * a stream.
 */
using System;
using System.IO;
using System.Net;

namespace Common.Extensions
{
    public static class StringExtensions
    {
        public static string HtmlEscaped(this string str)
        {
            return WebUtility.HtmlEncode(str);
        }

        /// <summary>
        /// Writes the text with StreamWriter's default UTF-8 encoding and rewinds to the start. The
        /// stream is disposed once fn returns or throws, so fn must not keep it.
        /// </summary>
        public static void PerformWithStream(this string str, Action<Stream> fn)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream);
            writer.Write(str);
            writer.Flush();
            stream.Position = 0;
            try
            {
                fn.Invoke(stream);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                stream.Dispose();
            }
        }
    }
}
