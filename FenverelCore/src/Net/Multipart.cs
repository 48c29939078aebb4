/*
 * Builds a multipart/form-data body holding one file field, for Api.Upload.
 */
using System;
using System.IO;
using System.Text;

namespace Fenverel.Core.Net
{
    public static class Multipart
    {
        public static string NewBoundary()
        {
            return "----fenverel" + Guid.NewGuid().ToString("N");
        }

        public static string ContentType(string boundary)
        {
            return "multipart/form-data; boundary=" + boundary;
        }

        /// <summary>The MIME type by file extension; unknown ones are sent as plain bytes.</summary>
        public static string TypeFor(string fileName)
        {
            switch ((Path.GetExtension(fileName ?? "") ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                case ".mp3": return "audio/mpeg";
                case ".m4a": return "audio/mp4";
                case ".ogg": return "audio/ogg";
                case ".wav": return "audio/wav";
                case ".json": return "application/json";
                case ".txt": return "text/plain";
                default: return "application/octet-stream";
            }
        }

        public static byte[] Build(string boundary, string field, string fileName, string type, byte[] bytes)
        {
            // Quotes and line breaks in the names would break the header line, so they are dropped.
            var head = "--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"" + Clean(field) + "\"; filename=\"" + Clean(fileName) + "\"\r\n"
                + "Content-Type: " + type + "\r\n\r\n";
            var tail = "\r\n--" + boundary + "--\r\n";
            using (var stream = new MemoryStream())
            {
                var h = Encoding.UTF8.GetBytes(head);
                stream.Write(h, 0, h.Length);
                if (bytes != null) stream.Write(bytes, 0, bytes.Length);
                var t = Encoding.UTF8.GetBytes(tail);
                stream.Write(t, 0, t.Length);
                return stream.ToArray();
            }
        }

        static string Clean(string s)
        {
            return (s ?? "").Replace("\"", "").Replace("\r", "").Replace("\n", "");
        }
    }
}
