using Selveza.ViewModel;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Selveza.Service
{
    /// <summary>
    /// Extracts zips (embedded or downloaded) into a folder, writing only missing or changed files.
    /// </summary>
    internal class ResourceService
    {
        /// <summary>
        /// The stream is disposed; false when extracting fails.
        /// </summary>
        public static async Task<bool> Check(Stream zip, string dir)
        {
            try
            {
                using (zip)
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
                {
                    var root = Directory.CreateDirectory(dir).FullName;
                    foreach (var entry in archive.Entries)
                    {
                        var path = Path.Combine(root, entry.FullName);
                        // An entry without a name is a folder.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(path);
                            continue;
                        }
                        byte[] data;
                        using (var input = entry.Open())
                        using (var memory = new MemoryStream())
                        {
                            await input.CopyToAsync(memory);
                            data = memory.ToArray();
                        }
                        if (File.Exists(path) && new FileInfo(path).Length == data.Length && File.ReadAllBytes(path).SequenceEqual(data))
                        {
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, data);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MainViewModel.Error($"资源解压失败, {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The same for a resource embedded in the app; dir "" is the app's folder.
        /// </summary>
        public static async Task<bool> Check(string resourceName, string dir)
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                MainViewModel.Error($"缺少资源文件 {resourceName}");
                return false;
            }
            return await Check(stream, string.IsNullOrEmpty(dir) ? AppDomain.CurrentDomain.BaseDirectory : dir);
        }
    }
}
