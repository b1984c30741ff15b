/*
 * Fetches one file as a .bz2 archive over HTTP, resumes partial downloads, checks the archive
 * against a .sha1 file from the same client and unpacks it to its final path, publishing Progress
 * and Message for binding along the way. Start runs DownloadFile, ValidateFile and Decompress in
 * that order and makes at most two attempts, switching to the fallback client after an HTTP error.
 * The archive lives in a Selveza folder under the system temp directory. One-second timers update
 * the progress fields from thread-pool threads while the copy loops run.
 */
using ICSharpCode.SharpZipLib.BZip2;
using Selveza.ViewModel;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using HttpClient = System.Net.Http.HttpClient;

namespace Selveza.Model
{
    public class Download : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private long _TempSize;
        private long _TotalSize;
        private double _Progress;
        private string _Message;
        /// <summary>
        /// Byte count at the previous timer tick, used to turn TempSize into a per-second speed.
        /// </summary>
        private long LastSize;

        /// <summary>
        /// FullPath is where the unpacked file is written; FilePath is the name requested from the
        /// server, with .bz2 or .sha1 appended.
        /// </summary>
        public string FullPath { get; private set; }
        public string FilePath { get; private set; }
        public long TempSize { get => _TempSize; set => SetProperty(ref _TempSize, value); }
        public long TotalSize { get => _TotalSize; set => SetProperty(ref _TotalSize, value); }
        public double Progress { get => _Progress; set => SetProperty(ref _Progress, value); }
        public string Message { get => _Message; set => SetProperty(ref _Message, value); }

        public Download(string fullPath, string filePath)
        {
            FullPath = fullPath;
            FilePath = filePath;
        }

        public Download(BaseFile item) : this(item.FullPath, item.FilePath)
        {
        }

        /// <summary>
        /// Streams the archive through BZip2InputStream into FullPath in 4096-byte chunks,
        /// overwriting any existing file, then deletes the archive once all streams are closed.
        /// IsStreamOwner is false because readStream is disposed by its own using.
        /// </summary>
        private async Task Decompress(string bz2FilePath, CancellationToken token)
        {
            using (var writeStream = new FileStream(FullPath, FileMode.Create))
            using (var readStream = new FileStream(bz2FilePath, FileMode.Open))
            using (var bzip2Stream = new BZip2InputStream(readStream) { IsStreamOwner = false })
            using (new Timer(s =>
            {
                // The timer callback runs on another thread; the empty catch keeps an exception
                // from reading Position or Length from escaping it.
                try
                {
                    Progress = 100.0 * bzip2Stream.Position / bzip2Stream.Length;
                    Message = $"正在解压... {bzip2Stream.Position / 1024d / 1024:0.##}/{bzip2Stream.Length / 1024d / 1024:0.##} MB ({Progress:0.##}%)";
                }
                catch (Exception)
                {
                }
            }, null, 0, 1000))
            {
                byte[] data = new byte[4096];
                while (bzip2Stream.CanRead)
                {
                    int size = await bzip2Stream.ReadAsync(data, 0, data.Length);
                    // Cancellation is checked after each read and write, so it surfaces as
                    // OperationCanceledException between chunks and leaves a partial output file.
                    token.ThrowIfCancellationRequested();
                    if (size == 0)
                    {
                        break;
                    }
                    await writeStream.WriteAsync(data, 0, size);
                    token.ThrowIfCancellationRequested();
                }
            }
            if (File.Exists(bz2FilePath))
            {
                File.Delete(bz2FilePath);
            }
        }

        /// <summary>
        /// The first request reads only headers, to learn ContentLength. A missing local file, an
        /// empty one, or one larger than the remote size is rewritten from this response, and an
        /// equal size means the download is done. Otherwise TempSize takes the local length and a
        /// second, ranged request appends the rest. Example: a remote size of 10,000 and a local
        /// size of 4,000 give Range bytes=4000-10000, and progress starts at 40%.
        /// </summary>
        private async Task DownloadFile(HttpClient client, string filePath, string fileName, CancellationToken token)
        {
            TempSize = 0;
            Message = "等待响应...";
            // Range is set on the client's default headers, so it is cleared first to keep an
            // earlier ranged request from affecting this one.
            client.DefaultRequestHeaders.Range = null;
            using (var response = await client.GetAsync(fileName, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                // Value throws when the response has no Content-Length; that ends this attempt,
                // and Start handles the exception.
                TotalSize = response.Content.Headers.ContentLength.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                if (!File.Exists(filePath))
                {
                    using var s = await response.Content.ReadAsStreamAsync();
                    await ProcessDownload(s, new FileStream(filePath, FileMode.Create), token);
                    return;
                }
                else
                {
                    var file = new FileInfo(filePath);
                    if (file.Length == 0 || file.Length > TotalSize)
                    {
                        using var s = await response.Content.ReadAsStreamAsync();
                        await ProcessDownload(s, new FileStream(filePath, FileMode.Create), token);
                        return;
                    }
                    else if (file.Length == TotalSize)
                    {
                        return;
                    }
                    TempSize = file.Length;
                }
            }
            client.DefaultRequestHeaders.Range = new RangeHeaderValue(TempSize, TotalSize);
            using var rangeResponse = await client.GetAsync(fileName, HttpCompletionOption.ResponseHeadersRead, token);
            rangeResponse.EnsureSuccessStatusCode();
            {
                using var s = await rangeResponse.Content.ReadAsStreamAsync();
                await ProcessDownload(s, new FileStream(filePath, FileMode.Append), token);
            }
        }

        /// <summary>
        /// Downloads fileName plus .sha1, hashes the local file into lowercase hex (bytes 0x0A 0xFF
        /// become "0aff") and compares it with the response text, ignoring case. On a mismatch it
        /// deletes the local file and throws, so the next attempt in Start begins from nothing.
        /// </summary>
        private async Task ValidateFile(HttpClient client, string filePath, string fileName, CancellationToken token)
        {
            Message = "验证文件...";
            string sha1Name = fileName + ".sha1";
            client.DefaultRequestHeaders.Range = null;
            using (var response = await client.GetAsync(sha1Name, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                using var provider = SHA1.Create();
                using var stream = new FileStream(filePath, FileMode.Open);
                string hash = string.Join("", provider.ComputeHash(stream).Select(x => x.ToString("x2")));
                string expected = await response.Content.ReadAsStringAsync();
                if (hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            throw new FileFormatException("文件校验失败");
        }

        /// <summary>
        /// Copies input to output in 4096-byte chunks, adding each chunk to TempSize, and disposes
        /// both streams; callers pass a new FileStream, which this method therefore owns.
        /// </summary>
        private async Task ProcessDownload(Stream input, Stream output, CancellationToken token)
        {
            using (input)
            {
                input.ReadTimeout = 30000;
                using (output)
                using (new Timer(o =>
                {
                    // Bytes copied since the last one-second tick, that is bytes per second. Above
                    // 1,048,576 the speed is shown in MB/s, above 1,024 in KB/s, and otherwise in
                    // B/s, so 2,097,152 shows as 2 MB/s.
                    long speed = TempSize - LastSize;
                    LastSize = TempSize;
                    Progress = 100.0 * TempSize / TotalSize;
                    if (speed > 1048576)
                    {
                        Message = $"正在下载... {TempSize / 1024d / 1024:0.##}/{TotalSize / 1024d / 1024:0.##} MB ({speed / 1024d / 1024:0.##} MB/s)";
                    }
                    else if (speed > 1024)
                    {
                        Message = $"正在下载... {TempSize / 1024d / 1024:0.##}/{TotalSize / 1024d / 1024:0.##} MB ({speed / 1024d:0.##} KB/s)";
                    }
                    else
                    {
                        Message = $"正在下载... {TempSize / 1024d / 1024:0.##}/{TotalSize / 1024d / 1024:0.##} MB ({speed} B/s)";
                    }
                }, null, 0, 1000))
                {
                    // Starting LastSize at TempSize keeps bytes already on disk from a resumed
                    // download out of the first speed reading.
                    LastSize = TempSize;
                    byte[] data = new byte[4096];
                    while (input.CanRead)
                    {
                        int count = await input.ReadAsync(data, 0, data.Length);
                        token.ThrowIfCancellationRequested();
                        if (count == 0)
                        {
                            break;
                        }
                        await output.WriteAsync(data, 0, count);
                        token.ThrowIfCancellationRequested();
                        TempSize += count;
                    }
                }
            }
        }

        /// <summary>
        /// 下载，最多尝试两次
        /// </summary>
        /// <param name="client"></param>
        /// <param name="fallback"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task Start(HttpClient client, HttpClient fallback, CancellationToken token)
        {
            // The archive's temp name comes from FilePath plus .bz2 with each invalid file-name
            // character replaced by an underscore, so on Windows maps/a.bsp becomes
            // maps_a.bsp.bz2.
            string fileName = FilePath + ".bz2";
            // 创建 Selveza 临时目录
            string tempPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Selveza")).FullName;
            // 组合 Selveza 临时目录和文件名
            string fullPath = Path.Combine(tempPath, string.Join("_", fileName.Split(Path.GetInvalidFileNameChars())));
            // Set after the first failure, so a second failure reports an error and leaves the
            // loop; success and cancellation end it earlier.
            bool retry = false;
            while (true)
            {
                try
                {
                    // An existing unpacked file is checked against FilePath.sha1 rather than the
                    // archive's hash. If the check fails, ValidateFile deletes the file and the
                    // next attempt downloads it afresh.
                    if (File.Exists(FullPath))
                    {
                        await ValidateFile(client, FullPath, FilePath, token);
                        return;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(FullPath));
                    token.ThrowIfCancellationRequested();
                    await DownloadFile(client, fullPath, fileName, token);
                    token.ThrowIfCancellationRequested();
                    await ValidateFile(client, fullPath, fileName, token);
                    token.ThrowIfCancellationRequested();
                    await Decompress(fullPath, token);
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation returns at once and skips the cleanup below, so the partial
                    // archive stays in the temp folder, where DownloadFile can resume it.
                    MainViewModel.Error("请求超时或任务取消");
                    return;
                }
                catch (HttpRequestException ex)
                {
                    // Any HTTP failure switches to the fallback client for the next attempt.
                    client = fallback;
                    if (retry)
                    {
                        MainViewModel.Error("下载失败, " + ex.Message);
                        break;
                    }
                }
                catch (IOException ex)
                {
                    if (retry)
                    {
                        MainViewModel.Error("读写失败, " + ex.Message);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (retry)
                    {
                        MainViewModel.Error("下载失败, " + ex.Message);
                        break;
                    }
                }
                // 重试
                retry = true;
            }
            // Runs after success or a second failure and removes the downloaded archive; errors
            // during deletion are ignored.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
