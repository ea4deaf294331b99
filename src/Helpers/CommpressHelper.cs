/*
 * Round-trips a string through GZip and Base64: Compress encodes the string, gzips the bytes and
 * returns Base64 text, and Decompress reverses those steps. Both default to UTF-16
 * (Encoding.Unicode) and must use the same encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Elvavex.Helpers;

public static class CommpressHelper
{
    public static string Compress(this string src, Encoding encoding = null)
    {
        if (encoding == null)
            encoding = Encoding.Unicode;

        var srcData = encoding.GetBytes(src);

        using (var sstream = new MemoryStream())
        {
            // leaveOpen keeps sstream usable after the GZipStream is disposed. Disposal writes the
            // final compressed data, so the bytes are read only after this block closes.
            using (var cstream = new GZipStream(sstream, CompressionLevel.Optimal, true))
            {
                using(var srstream = new MemoryStream(srcData))
                {
                    srstream.CopyTo(cstream);
                    cstream.Flush();
                }
            }
            sstream.Position = 0;
            return Convert.ToBase64String(sstream.ToArray());
        }
    }

    public static string Decompress(this string src, Encoding encoding = null)
    {
        if (encoding == null)
            encoding = Encoding.Unicode;

        var srcData = Convert.FromBase64String(src) ;

        using (var dstream = new MemoryStream())
        {
            using (var srstream = new MemoryStream(srcData))
            {
                using (var cstream = new GZipStream(srstream, CompressionMode.Decompress))
                {
                    cstream.CopyTo(dstream);
                    cstream.Flush();
                    dstream.Position = 0;
                    return encoding.GetString(dstream.ToArray());
                }
            }
        }
    }
}
