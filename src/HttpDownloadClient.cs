/*
 * Downloads a URL over one shared HttpClient and reports the outcome as a result object instead of
 * throwing. DownloadAsync issues the GET, retries a transient failure once after a short pause,
 * and hands the successful response to a reader delegate. DownloadStringAsync reads the body as
 * text, while DownloadFileAsync reads it as bytes and moves it into place through a temporary
 * file. Every failure carries the URL, the attempt count and either the HTTP status or the caught
 * exception, and GetErrorDetails turns that into one message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

#pragma warning disable CA1031 // Result-returning downloader intentionally captures exceptions.

namespace Gardatra.Updater.Common
{
    internal class HttpDownloadResult
    {
        public bool Succeeded { get; protected set; }
        public Uri Url { get; protected set; }
        public HttpStatusCode? StatusCode { get; protected set; }
        public Exception Exception { get; protected set; }
        public int Attempts { get; protected set; }

        /// <summary>
        /// The exception takes priority over the status code. For example, a result with only
        /// StatusCode 404 gives "HTTP status: NotFound", because the enum prints its name.
        /// </summary>
        public string GetErrorDetails()
        {
            if (Exception != null)
            {
                return Exception.ToString();
            }

            if (StatusCode.HasValue)
            {
                return $"HTTP status: {StatusCode.Value}";
            }

            return "Unknown HTTP download error.";
        }
    }

    /// <summary>
    /// Value is only meaningful when Succeeded is true; Failure leaves it at the default of T.
    /// </summary>
    internal sealed class HttpDownloadResult<T> : HttpDownloadResult
    {
        public T Value { get; private set; }

        internal static HttpDownloadResult<T> Success(Uri url, T value, int attempts)
        {
            return new HttpDownloadResult<T>
            {
                Succeeded = true,
                Url = url,
                Value = value,
                Attempts = attempts
            };
        }

        internal static HttpDownloadResult<T> Failure(Uri url, HttpStatusCode? statusCode, Exception exception, int attempts)
        {
            return new HttpDownloadResult<T>
            {
                Succeeded = false,
                Url = url,
                StatusCode = statusCode,
                Exception = exception,
                Attempts = attempts
            };
        }
    }

    internal static class HttpDownloadClient
    {
        /// <summary>
        /// Two attempts means at most one retry.
        /// </summary>
        private const int MaxAttempts = 2;

        // One downloader instance is intentionally shared for connection reuse across update checks and downloads.
        private static readonly HttpClient Client = CreateClient();

        /// <summary>
        /// The handler decompresses gzip and deflate responses, so the reader delegates receive the
        /// plain body.
        /// </summary>
        private static HttpClient CreateClient()
        {
            HttpClientHandler handler = new HttpClientHandler();

            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            return new HttpClient(handler);
        }

        public static Task<HttpDownloadResult<string>> DownloadStringAsync(Uri url)
        {
            return DownloadAsync(url, response => response.Content.ReadAsStringAsync());
        }

        public static async Task<HttpDownloadResult<long>> DownloadFileAsync(Uri url, string destinationPath)
        {
            // The whole body is buffered in memory before anything touches the disk, so a failed
            // download leaves the destination file untouched.
            HttpDownloadResult<byte[]> downloadResult = await DownloadAsync(url, response => response.Content.ReadAsByteArrayAsync());

            if (!downloadResult.Succeeded)
            {
                return HttpDownloadResult<long>.Failure(downloadResult.Url, downloadResult.StatusCode, downloadResult.Exception, downloadResult.Attempts);
            }

            // Writing to a sibling file first keeps a half-written file out of destinationPath.
            // For "app.zip" the name becomes "app.zip.<32 hex digits>.download".
            string temporaryPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".download";

            try
            {
                File.WriteAllBytes(temporaryPath, downloadResult.Value);

                // File.Move with two arguments throws when the target exists, so the old file is
                // deleted first.
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                File.Move(temporaryPath, destinationPath);

                return HttpDownloadResult<long>.Success(url, downloadResult.Value.Length, downloadResult.Attempts);
            }
            catch (Exception ex)
            {
                return HttpDownloadResult<long>.Failure(url, null, ex, downloadResult.Attempts);
            }
            finally
            {
                // After a successful move the temporary file no longer exists and this does
                // nothing; after a failure it removes the partial copy.
                TryDeleteFile(temporaryPath);
            }
        }

        /// <summary>
        /// The reader delegate runs inside the try, so an exception while reading the body is
        /// classified and retried like a failed request. For example, a first GET answering 503
        /// waits 500 ms and tries again; a second 503 returns Failure with status 503 and Attempts
        /// 2. A first 404 returns at once with Attempts 1.
        /// </summary>
        private static async Task<HttpDownloadResult<T>> DownloadAsync<T>(Uri url, Func<HttpResponseMessage, Task<T>> readContentAsync)
        {
            int attempt = 1;

            while (attempt <= MaxAttempts)
            {
                try
                {
                    using HttpResponseMessage response = await Client.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        T value = await readContentAsync(response);

                        return HttpDownloadResult<T>.Success(url, value, attempt);
                    }

                    if (attempt == MaxAttempts || !IsTransient(response.StatusCode))
                    {
                        return HttpDownloadResult<T>.Failure(url, response.StatusCode, null, attempt);
                    }
                }
                catch (Exception exception)
                {
                    if (attempt == MaxAttempts || !IsTransient(exception))
                    {
                        return HttpDownloadResult<T>.Failure(url, null, exception, attempt);
                    }
                }

                await Task.Delay(TimeSpan.FromMilliseconds(500));

                attempt++;
            }

            return HttpDownloadResult<T>.Failure(url, null, null, MaxAttempts);
        }

        // Timeouts and lookup failures may succeed on the next attempt; normal HTTP errors will not.
        private static bool IsTransient(HttpStatusCode statusCode)
        {
            // Any 5xx code counts, so 503 is transient while 404 is not.
            int code = (int)statusCode;

            return statusCode == HttpStatusCode.RequestTimeout ||
                statusCode == HttpStatusCode.TooManyRequests ||
                code >= 500;
        }

        private static bool IsTransient(Exception exception)
        {
            // TaskCanceledException is what HttpClient throws when its request timeout elapses.
            return exception is HttpRequestException || exception is TaskCanceledException || exception is IOException;
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
