using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace CoreData.Common
{
	public static class WebExtensions
	{
		private static ILog log = LogManager.GetLogger("Extensions");

		public static string ReadToEnd(this Stream stream)
		{
			if (stream == null)
			{
				return null;
			}

			var reader = new StreamReader(stream);
			return reader.ReadToEnd();
		}

		public static bool Is2xx(this HttpStatusCode statusCode)
		{
			var intCode = (int) statusCode;
			return intCode >= 200 && intCode < 300;
		}

		public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize = 4096, CancellationToken cancellationToken = default, IProgress<int> progressReporter = null)
		{
			var buffer = new byte[bufferSize];
			var totalCopied = 0;

			int read;
			while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
			{
				await destination.WriteAsync(buffer, 0, read);

				totalCopied += read;

				progressReporter?.Report(totalCopied);
			}
		}
	}
}
