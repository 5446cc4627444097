using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Downloads a URL to a file in chunks and raises ProgressChanged after each chunk. The
    /// percentage is null when the server sends no Content-Length. A failed status throws.
    /// </summary>
    public class HttpClientDownloadWithProgress : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;
        private readonly CancellationToken _cancellationToken;

        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double? progressPercentage);

        public event ProgressChangedHandler ProgressChanged;

        public HttpClientDownloadWithProgress(HttpClient httpClient, string downloadUrl, string destinationFilePath, CancellationToken cancellationToken)
        {
            _httpClient = httpClient;
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
            _cancellationToken = cancellationToken;
        }

        public async Task StartDownload()
        {
            using var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead, _cancellationToken);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength;
            using var contentStream = await response.Content.ReadAsStreamAsync(_cancellationToken);
            using var fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var totalBytesRead = 0L;
            var buffer = new byte[8192];
            int bytesRead;
            while ((bytesRead = await contentStream.ReadAsync(buffer, _cancellationToken)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), _cancellationToken);
                totalBytesRead += bytesRead;
                ProgressChanged?.Invoke(totalBytes, totalBytesRead,
                    totalBytes.HasValue ? Math.Floor((double)totalBytesRead / totalBytes.Value * 100) : null);
            }
        }

        public void Dispose()
        {
            ProgressChanged = null;
        }
    }
}
