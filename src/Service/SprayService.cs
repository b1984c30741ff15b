#pragma warning disable CA1416
using Selveza.Model;
using Selveza.ViewModel;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Selveza.Service
{
    /// <summary>
    /// Keeps the spray folder in step with the data node and turns the user's image into a spray
    /// texture. The game's materials/selveza/sprays folder links to BasePath.
    /// </summary>
    internal class SprayService
    {
        /// <summary>
        /// %LOCALAPPDATA%\Selveza\sprays unless the settings page chose another folder.
        /// </summary>
        public static string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selveza", "sprays");

        public static bool Enabled = true;

        /// <summary>
        /// Milliseconds between two sprays written during a sync.
        /// </summary>
        public static int Delay = 100;

        /// <summary>
        /// Largest side of a converted texture: 256 px, so a GIF of MaxFrames frames stays below
        /// the 24 MiB the settings page's cleaning removes (256 * 256 * 4 * 64 = 16 MiB).
        /// </summary>
        private const int MaxTexture = 256;
        private const int MaxSide = 2048;
        private const int MaxFrames = 64;

        public static void Start()
        {
            DataService.OnConnected += () =>
            {
                Grant();
                TrySync();
            };
            SteamService.OnGrant += Grant;
        }

        /// <summary>
        /// Tells the node who uses this client, so it can attribute spray/upload.
        /// </summary>
        private static void Grant()
        {
            if (!string.IsNullOrWhiteSpace(SteamService.SteamID64))
            {
                DataService.Send(new { type = "steam/grant", data = SteamService.SteamID64 });
            }
        }

        public static void TrySync()
        {
            if (Enabled && DataService.IsConnected)
            {
                DataService.Send(new { type = "spray/sync" });
            }
        }

        /// <summary>
        /// spray/list (array) and spray/update (one): writes each spray whose files are missing or
        /// differ.
        /// </summary>
        public static async Task Handle(JsonData data)
        {
            if (!Enabled || data.Events.Count == 0 || data.Data is null)
            {
                return;
            }
            var @event = data.Events.Dequeue();
            Spray[] sprays;
            if (@event.Equals("list", StringComparison.OrdinalIgnoreCase))
            {
                sprays = data.Data.ToObject<Spray[]>();
            }
            else if (@event.Equals("update", StringComparison.OrdinalIgnoreCase))
            {
                sprays = new[] { data.Data.ToObject<Spray>() };
            }
            else
            {
                return;
            }
            Directory.CreateDirectory(BasePath);
            var written = false;
            foreach (var spray in sprays.Where(x => x != null && !string.IsNullOrEmpty(x.Data)))
            {
                if (!Enabled)
                {
                    return;
                }
                try
                {
                    if (await spray.Check())
                    {
                        continue;
                    }
                    if (written)
                    {
                        await Task.Delay(Delay);
                    }
                    await spray.WriteVTF();
                    spray.WriteVMT();
                    spray.Update();
                    written = true;
                }
                catch (Exception ex)
                {
                    MainViewModel.Warning($"喷漆写入失败, {ex.Message}");
                }
            }
        }

        /// <summary>
        /// A bmp, gif, jpg or png of at most 2048 px a side (and 64 frames for a GIF) can be
        /// converted; alert tells the user why not. The image is left open for the caller.
        /// </summary>
        public static bool CheckImage(string path, out Image image, bool alert)
        {
            image = null;
            string error = null;
            var formats = new[] { ImageFormat.Bmp, ImageFormat.Gif, ImageFormat.Jpeg, ImageFormat.Png };
            if (!File.Exists(path))
            {
                error = "图片不存在";
            }
            else if (!new[] { ".bmp", ".gif", ".jpg", ".jpeg", ".png" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
            {
                error = "仅支持 bmp, gif, jpg, png 格式的图片";
            }
            else
            {
                try
                {
                    image = Image.FromFile(path);
                }
                catch (Exception)
                {
                    error = "图片无法读取";
                }
            }
            if (image != null)
            {
                if (!formats.Contains(image.RawFormat))
                {
                    error = "仅支持 bmp, gif, jpg, png 格式的图片";
                }
                else if (image.Width > MaxSide || image.Height > MaxSide)
                {
                    error = $"图片过大, 宽高不能超过 {MaxSide} 像素";
                }
                else if (image.GetFrameCount(Frames(image)) > MaxFrames)
                {
                    error = $"动图帧数不能超过 {MaxFrames} 帧";
                }
            }
            if (error is null)
            {
                return true;
            }
            image?.Dispose();
            image = null;
            if (alert)
            {
                MainViewModel.Warning(error);
            }
            return false;
        }

        /// <summary>
        /// A spray of the current user: ImgBase64 the image file, VtfBase64 the texture gzipped
        /// and base64 encoded like Spray.Data, so the node can send it on as it is.
        /// </summary>
        public static async Task<Spray> Create(string path)
        {
            if (!CheckImage(path, out var image, true))
            {
                return null;
            }
            try
            {
                using (image)
                using (var output = new MemoryStream())
                {
                    using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                    {
                        var vtf = ToVTF(image);
                        gzip.Write(vtf, 0, vtf.Length);
                    }
                    return new Spray(SteamService.SteamID64)
                    {
                        ImgBase64 = Convert.ToBase64String(File.ReadAllBytes(path)),
                        VtfBase64 = Convert.ToBase64String(output.ToArray()),
                    };
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"喷漆转换失败, {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// VTF 7.2: an 80-byte header, no low-res image, one mipmap, then every frame's BGRA8888
        /// pixels. The image is scaled to the largest power of two not above each side, at most
        /// MaxTexture; e.g. 300x200 gives 256x128. Each GIF frame is one texture frame.
        /// </summary>
        private static byte[] ToVTF(Image image)
        {
            var width = PowerOfTwo(image.Width);
            var height = PowerOfTwo(image.Height);
            var dimension = Frames(image);
            var frames = image.GetFrameCount(dimension);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("VTF\0"));
                writer.Write(7u);
                writer.Write(2u);
                writer.Write(80u);
                writer.Write((ushort)width);
                writer.Write((ushort)height);
                // EIGHTBITALPHA (0x2000) | NOMIP (0x0100) | NOLOD (0x0200): a full alpha channel and
                // the one size only.
                writer.Write(0x2000u | 0x0100u | 0x0200u);
                writer.Write((ushort)frames);
                writer.Write((ushort)0);
                writer.Write(new byte[4]);
                writer.Write(0.5f);
                writer.Write(0.5f);
                writer.Write(0.5f);
                writer.Write(new byte[4]);
                writer.Write(1f);
                // High-res format 12 = BGRA8888, one mipmap, low-res format -1 (none) of 0x0.
                writer.Write(12);
                writer.Write((byte)1);
                writer.Write(-1);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((ushort)1);
                writer.Write(new byte[80 - stream.Position]);
                using (var attributes = new ImageAttributes())
                {
                    // Mirrored edges keep the bicubic filter from fading the borders.
                    attributes.SetWrapMode(WrapMode.TileFlipXY);
                    for (var i = 0; i < frames; i++)
                    {
                        if (frames > 1)
                        {
                            image.SelectActiveFrame(dimension, i);
                        }
                        using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                        {
                            using (var graphics = Graphics.FromImage(bitmap))
                            {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                graphics.CompositingQuality = CompositingQuality.HighQuality;
                                graphics.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
                            }
                            // 32bppArgb lies in memory as B, G, R, A with no row padding: BGRA8888.
                            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            var pixels = new byte[width * height * 4];
                            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                            bitmap.UnlockBits(data);
                            writer.Write(pixels);
                        }
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The image's own frame dimension: time for an animated GIF, page (one frame) otherwise.
        /// </summary>
        private static FrameDimension Frames(Image image)
        {
            return new FrameDimension(image.FrameDimensionsList[0]);
        }

        private static int PowerOfTwo(int side)
        {
            var size = 1;
            while (size * 2 <= Math.Min(side, MaxTexture))
            {
                size *= 2;
            }
            return size;
        }

        /// <summary>
        /// Makes the game's spray folder a directory link to BasePath. A link already pointing
        /// there is left alone; another link is replaced; a real folder is removed only when empty.
        /// </summary>
        public static void CreateSymbolicLink(string gameSprayPath)
        {
            if (string.IsNullOrWhiteSpace(gameSprayPath))
            {
                return;
            }
            try
            {
                var target = Directory.CreateDirectory(BasePath).FullName.TrimEnd('\\');
                if (Directory.Exists(gameSprayPath))
                {
                    if (InteropService.GetSymbolicLink(gameSprayPath, out var current) && string.Equals(current.TrimEnd('\\'), target, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    var info = new DirectoryInfo(gameSprayPath);
                    if (!info.Attributes.HasFlag(FileAttributes.ReparsePoint) && info.EnumerateFileSystemInfos().Any())
                    {
                        MainViewModel.Warning($"喷漆目录不为空, 无法链接: {gameSprayPath}");
                        return;
                    }
                    // Deleting a link removes the link only, not the folder it points to.
                    info.Delete();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(gameSprayPath));
                if (InteropService.CreateSymbolicLink(gameSprayPath, target, InteropService.SymbolicLink.Directory) == 0)
                {
                    MainViewModel.Error($"创建喷漆链接失败, 错误代码 {Marshal.GetLastWin32Error()}");
                }
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"创建喷漆链接失败, {ex.Message}");
            }
        }
    }
}
