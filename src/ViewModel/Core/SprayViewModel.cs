/*
 * Lets the user view, choose and upload a spray image for the current Steam account. The view
 * model listens to Steam and data-connection events: when a data connection and a SteamID64 are
 * both present it enables itself and reloads the remote spray, and it disables itself on
 * disconnect or close. Uri holds either the remote spray address after Reload or a local file
 * after Select. Upload proceeds only with a local file, converting it through SprayService and
 * sending both encodings over the data connection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selveza.Service;
using Selveza.View;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Selveza.ViewModel.Core
{
    public class SprayViewModel : ObservableObject
    {
        private Uri _Uri;
        public Uri Uri
        {
            get => _Uri;
            set => SetProperty(ref _Uri, value);
        }
        private bool _Enabled;
        public bool Enabled
        {
            get => _Enabled;
            set => SetProperty(ref _Enabled, value);
        }
        private bool _Loading;
        public bool Loading
        {
            get => _Loading;
            set => SetProperty(ref _Loading, value);
        }
        public SprayViewModel()
        {
            SteamService.OnGrant += SteamService_OnGrant;
            SteamService.OnClose += SteamService_OnClose;
            DataService.OnConnected += DataService_OnConnected;
            DataService.OnDisconnect += DataService_OnDisconnect;
            // Also checked here, so a view model built after connection and login loads the spray
            // straight away.
            if (Check())
            {
                Reload();
            }
        }
        private void SteamService_OnGrant()
        {
            if (Check())
            {
                Reload();
            }
        }
        private void SteamService_OnClose()
        {
            Enabled = false;
        }
        private void DataService_OnConnected()
        {
            if (Check())
            {
                Reload();
            }
        }
        private void DataService_OnDisconnect()
        {
            Enabled = false;
        }
        /// <summary>
        /// 检查状态
        /// </summary>
        /// <returns>状态正常</returns>
        private bool Check()
        {
            // Cleared first, so a failed check always leaves the view disabled.
            Enabled = false;
            if (!(DataService.IsConnected && !string.IsNullOrWhiteSpace(SteamService.SteamID64)))
            {
                return false;
            }
            Enabled = true;
            return true;
        }
        /// <summary>
        /// A per-user temp folder; when SteamID64 is null it falls back to the shared Selveza temp
        /// folder.
        /// </summary>
        public string FilePath => Path.Combine(Path.GetTempPath(), "Selveza", SteamService.SteamID64 ?? "");
        public AsyncRelayCommand SelectCommand => new(Select);
        private async Task Select()
        {
            var dialog = new System.Windows.Forms.OpenFileDialog
            {
                RestoreDirectory = true,
                Filter = "图像文件|*.bmp;*.gif;*.jpeg;*.jpg;*.png",
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }
            if (!File.Exists(dialog.FileName))
            {
                return;
            }
            // A file URI, which Upload later requires through IsFile; it also replaces any remote
            // spray currently shown.
            Uri = new Uri(dialog.FileName);
            // Only a pre-check of the selected image; the conversion itself runs in Upload.
            CanUpload = SprayService.CheckImage(dialog.FileName, out _, false);
        }
        /// <summary>
        /// Allowed only once a SteamID64 is known, because it forms part of the spray address.
        /// </summary>
        public AsyncRelayCommand ReloadCommand => new(Reload, () => !string.IsNullOrWhiteSpace(SteamService.SteamID64));

        /// <summary>
        /// 重新加载
        /// </summary>
        private async Task Reload()
        {
            // Loading is cleared when the Spray view's image has loaded or failed, and by Upload's
            // finally block, so a reload is ignored while a previous load or upload is running.
            if (Loading)
            {
                return;
            }
            // The random query value makes each reload a distinct address, so a cached image is
            // not reused; the leading slash replaces any path on the node address.
            if (!Uri.TryCreate(NodeService.Node.Uri, $"/csgo/sprays/{SteamService.SteamID64}?_={Path.GetRandomFileName()}", out Uri uri))
            {
                MainViewModel.Error("获取喷漆地址失败");
                return;
            }
            Loading = true;
            Uri = uri;
        }
        private bool _CanUpload;
        public bool CanUpload
        {
            get => _CanUpload;
            set => SetProperty(ref _CanUpload, value);
        }
        public AsyncRelayCommand UploadCommand => new(Upload);
        private async Task Upload()
        {
            // Runs on the thread pool so that the image conversion does not block the UI thread.
            await Task.Run(async () =>
            {
                // After Reload, Uri is the remote address rather than a file, so an upload is
                // refused until a local image is picked again.
                if (Uri is null || string.IsNullOrWhiteSpace(Uri.OriginalString) || !Uri.IsFile || !File.Exists(Uri.OriginalString))
                {
                    MainViewModel.Error("尚未选择图片");
                    return;
                }
                try
                {
                    // CanUpload is not restored afterwards, so another Select is needed before
                    // uploading again.
                    CanUpload = false;
                    Enabled = false;
                    Loading = true;
                    var spray = await SprayService.Create(Uri.OriginalString);
                    if (spray is null)
                    {
                        // A null spray ends the upload without a message, and finally still
                        // restores Loading and Enabled.
                        return;
                    }
                    MainViewModel.Info("正在上传喷漆");
                    // The source image and the converted texture are both sent base64-encoded in a
                    // single spray/upload message.
                    DataService.Send(new
                    {
                        type = "spray/upload",
                        data = new
                        {
                            img = spray.ImgBase64,
                            vtf = spray.VtfBase64,
                        }
                    });
                    MainViewModel.Success("喷漆上传成功");
                }
                catch (Exception ex)
                {
                    MainViewModel.Error($"喷漆上传失败, {ex.Message}");
                }
                finally
                {
                    Loading = false;
                    Enabled = true;
                }
            });
        }
    }
}
