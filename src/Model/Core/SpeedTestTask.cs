/*
 * Runs one observable download speed test against a target address. The base address comes
 * directly from a constructor or from a node, where TryParse resolves "/speedtest/" against the
 * node's Uri. Start appends the requested size to that base and times the wait for response
 * headers as latency. It then streams the body while a one-second timer publishes the rate and
 * progress, and sets Average when the stream ends. Every outcome, including cancellation and
 * failure, ends as a Message rather than a thrown exception.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Selveza.Service;
using Selveza.ViewModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selveza.Model.Core
{
    public class SpeedTestTask : ObservableObject
    {
        private string _Name;
        private Uri _Uri;
        private bool _Checked = true;
        private double _Progress;
        private string _Rate;
        private double _Average;
        private string _Latency;
        private string _Message;

        public bool Checked
        {
            get => _Checked;
            set => SetProperty(ref _Checked, value);
        }

        public string Name
        {
            get => _Name;
            set => SetProperty(ref _Name, value);
        }

        public Uri Uri
        {
            get => _Uri;
            set => SetProperty(ref _Uri, value);
        }

        public double Progress
        {
            get => _Progress;
            set => SetProperty(ref _Progress, value);
        }

        public string Rate
        {
            get => _Rate;
            set => SetProperty(ref _Rate, value);
        }

        public double Average
        {
            get => _Average;
            set => SetProperty(ref _Average, value);
        }

        public string Latency
        {
            get => _Latency;
            set => SetProperty(ref _Latency, value);
        }

        public string Message
        {
            get => _Message;
            set => SetProperty(ref _Message, value);
        }

        public SpeedTestTask(string name, Uri uri)
        {
            Name = name;
            Uri = uri;
        }

        public SpeedTestTask(string name, string uri)
        {
            Name = name;
            Uri = new Uri(uri);
        }

        public SpeedTestTask(Node node)
        {
            Name = node.Name;
            // The field is written directly, so no change notification is raised for Uri, and it
            // stays null if parsing fails.
            TryParse(node, out _Uri);
        }

        public static bool TryParse(Node node, out Uri uri)
        {
            return Uri.TryCreate(node.Uri, "/speedtest/", out uri);
        }

        public async Task Start(int time, int size, CancellationToken token)
        {
            using var cts = new CancellationTokenSource();
            var stopwatch = new Stopwatch();
            var position = 0L;
            var total = 0L;
            var last = 0L;

            try
            {
                Message = "正在连接";

                stopwatch.Start();

                if (!Uri.TryCreate(Uri, $"{size}", out var source))
                {
                    throw new Exception("请求地址错误");
                }

                // This timer fires once after the given number of seconds. The deadline it cancels
                // is checked only inside the read loop, so time spent connecting counts against
                // it.
                using var timer = new Timer(s => { cts.Cancel(); }, null, time * 1000, Timeout.Infinite);
                using var response = await AppService.Client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token);

                stopwatch.Stop();

                Latency = $"{stopwatch.ElapsedMilliseconds} ms";

                response.EnsureSuccessStatusCode();

                // Value throws if the response has no Content-Length header; the general catch
                // turns that into a Message.
                total = response.Content.Headers.ContentLength.Value;

                using var stream = await response.Content.ReadAsStreamAsync();

                var data = new byte[4096];
                var count = 0;

                // The stopwatch is restarted so that Average covers only the body transfer and not
                // the connection time.
                stopwatch.Restart();

                using (new Timer(o =>
                {
                    // The rate uses the bytes read since the last tick, with integer division:
                    // 2,500,000 bytes in one second shows "2500 KB/s".
                    Rate = $"{(position - last) / 1000} KB/s";
                    Progress = 100d * position / total;
                    last = position;
                    Message = $"正在测速... {Progress:0.##}%";
                }, null, 1000, 1000))
                {
                    while (stream.CanRead)
                    {
                        token.ThrowIfCancellationRequested();
                        // Both tokens are checked between reads only, because ReadAsync receives
                        // no token, so a stalled read is not interrupted.
                        cts.Token.ThrowIfCancellationRequested();

                        count = await stream.ReadAsync(data, 0, data.Length);

                        if (count == 0)
                        {
                            stopwatch.Stop();

                            Message = "测速完成";
                            // Bytes divided by 1000 and by milliseconds gives decimal MB per
                            // second: 50,000,000 bytes over 10,000 ms gives 5.
                            Average = position / 1000d / stopwatch.ElapsedMilliseconds;

                            return;
                        }

                        token.ThrowIfCancellationRequested();
                        cts.Token.ThrowIfCancellationRequested();

                        position += count;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A reached deadline also lands here, so a timed-out test never sets Average.
                Message = "测速取消";
                return;
            }
            catch (HttpRequestException hre)
            {
                Message = hre.Message;
                MainViewModel.Error($"{Name} 测试失败, {Message}");
                return;
            }
            catch (Exception e)
            {
                Message = e.Message;
                MainViewModel.Error($"{Name} 测试错误, {Message}");
                return;
            }
        }
    }
}
