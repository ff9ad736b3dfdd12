// Stand-in for the Krystalware.UploadHelper library (not on the package registry): only the members this program calls; a multipart/form-data upload.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Krystalware.UploadHelper
{
    /// <summary>A file part of a multipart upload; the caller disposes Data.</summary>
    public class UploadFile
    {
        /// <summary>Opens the file at <paramref name="fileName"/> for reading.</summary>
        public UploadFile(string fileName, string fieldName, string contentType)
            : this(File.OpenRead(fileName), fieldName, Path.GetFileName(fileName))
        {
            ContentType = contentType;
        }

        public UploadFile(Stream data, string fieldName, string fileName)
        {
            Data = data;
            FieldName = fieldName;
            FileName = fileName;
        }

        public Stream Data { get; }
        public string FieldName { get; }
        public string FileName { get; }
        public string ContentType { get; } = "application/octet-stream";
    }

    public static class HttpUploadHelper
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Sends the fields and then the files (each from its current position) as multipart/form-data over the
        /// request, reporting the file bytes written so far, and returns the response (4xx/5xx throw WebException).
        /// </summary>
        public static async Task<HttpWebResponse> UploadAsync(HttpWebRequest request, UploadFile[] files, NameValueCollection fields,
            IProgress<int> progress, CancellationToken ct)
        {
            var boundary = "----------" + Guid.NewGuid().ToString("N");
            request.ContentType = "multipart/form-data; boundary=" + boundary;

            var fieldBytes = Utf8.GetBytes(string.Concat((fields ?? new NameValueCollection()).AllKeys.Select(key =>
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"{key}\"\r\n\r\n{fields[key]}\r\n")));
            var fileHeaders = files.Select(f => Utf8.GetBytes(
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"{f.FieldName}\"; filename=\"{f.FileName}\"\r\nContent-Type: {f.ContentType}\r\n\r\n")).ToArray();
            var newLine = Utf8.GetBytes("\r\n");
            var trailer = Utf8.GetBytes($"--{boundary}--\r\n");

            if (files.All(f => f.Data.CanSeek))
                request.ContentLength = fieldBytes.Length + trailer.Length
                    + files.Select((f, i) => fileHeaders[i].Length + f.Data.Length - f.Data.Position + newLine.Length).Sum();
            else
                request.SendChunked = true;

            using (ct.Register(request.Abort))
            try
            {
                using (var body = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await body.WriteAsync(fieldBytes, 0, fieldBytes.Length, ct).ConfigureAwait(false);
                    var buffer = new byte[81920];
                    var written = 0;
                    for (var i = 0; i < files.Length; i++)
                    {
                        await body.WriteAsync(fileHeaders[i], 0, fileHeaders[i].Length, ct).ConfigureAwait(false);
                        int read;
                        while ((read = await files[i].Data.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await body.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            written += read;
                            progress?.Report(written);
                        }
                        await body.WriteAsync(newLine, 0, newLine.Length, ct).ConfigureAwait(false);
                    }
                    await body.WriteAsync(trailer, 0, trailer.Length, ct).ConfigureAwait(false);
                }
                return (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
            }
            catch (WebException) when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }
        }
    }
}
