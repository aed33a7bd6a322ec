/*
 * Copies a stream from its current position to the end into memory and returns those bytes as
 * Base64 text.
 */
using System;
using System.IO;

namespace System.IO
{
    public static class StreamExtensions
    {
        public static string ToBase64(this Stream stream)
        {
            using (var temp = new MemoryStream())
            {
                stream.CopyTo(temp);
                return Convert.ToBase64String(temp.ToArray());
            }
        }
    }
}
