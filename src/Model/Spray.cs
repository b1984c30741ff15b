/*
 * Represents one player's spray as two files under SprayService.BasePath, a texture and a
 * material, both named after the Steam64 id. It also carries the JSON-serialized metadata
 * describing them: hash, compressed data and timestamps. Construction or Init derives the two
 * paths, and Refresh caches file info for whichever files exist. WriteVTF and WriteVMT produce the
 * files. Check verifies them, first by comparing the texture's timestamps with the recorded ones
 * and otherwise by hashing it against Sha1, and Update stamps the recorded times onto both files.
 */
using Gameloop.Vdf;
using Gameloop.Vdf.Linq;
using Selveza.Service;
using Selveza.ViewModel;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Selveza.Model
{
    class Spray
    {
        /// <summary>
        /// Not serialized; Init fills both paths, so they are null until Init runs.
        /// </summary>
        public string VTFPath { get; private set; }
        public string VMTPath { get; private set; }

        [JsonProperty("steam64")]
        public string Steam64;

        [JsonProperty("sha1")]
        public string Sha1;

        [JsonProperty("data")]
        public string Data;

        /// <summary>
        /// Unix milliseconds; the constructor sets both times to now, and Update writes them onto
        /// the files as creation and last-write times.
        /// </summary>
        [JsonProperty("ctimeMs")]
        public long ctimeMs;
        [JsonProperty("mtimeMs")]
        public long mtimeMs;

        public string ImgBase64;
        public string VtfBase64;

        private FileInfo VTFInfo;
        private FileInfo VMTInfo;

        public Spray(string steam64)
        {
            Steam64 = steam64;
            ctimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            mtimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Init();
        }

        public void Init()
        {
            VTFPath = Path.Combine(SprayService.BasePath, Steam64 + ".vtf");
            VMTPath = Path.Combine(SprayService.BasePath, Steam64 + ".vmt");
            Refresh();
        }

        public void Refresh()
        {
            // Info is cached only for files that exist; a missing file keeps the previous value,
            // and Check treats a null one as a failed check.
            if (File.Exists(VTFPath))
            {
                VTFInfo = new FileInfo(VTFPath);
            }
            if (File.Exists(VMTPath))
            {
                VMTInfo = new FileInfo(VMTPath);
            }
        }

        public async Task<bool> Check()
        {
            if (VTFInfo is null || VMTInfo is null)
            {
                return false;
            }

            // Matching timestamps stand in for a hash check, so the texture is only read when they
            // don't match.
            if (Validate())
            {
                return true;
            }

            try
            {
                using (var stream = File.OpenRead(VTFPath))
                {
                    using (var provider = SHA1.Create())
                    {
                        // The file is hashed in 4096-byte blocks, and the final empty
                        // TransformFinalBlock call completes the digest so Hash can be read.
                        var data = new byte[4096];
                        while (stream.Position < stream.Length)
                        {
                            var readLength = await stream.ReadAsync(data, 0, data.Length);
                            provider.TransformBlock(data, 0, readLength, null, 0);
                        }
                        provider.TransformFinalBlock(new byte[0], 0, 0);

                        // The digest is written as lowercase hex, two digits per byte, so a byte
                        // of 0xAB becomes "ab", and is compared to Sha1 ignoring case.
                        if (string.Join("", provider.Hash.Select(x => x.ToString("x2"))).Equals(Sha1, StringComparison.OrdinalIgnoreCase) is false)
                        {
                            return false;
                        }
                    }
                }

                // After a matching hash the recorded times are written to the files, so later
                // checks can pass through Validate without hashing.
                Update();
                return true;
            }
            catch (Exception)
            {
                // Any exception while hashing shows a warning and counts as a pass rather than a
                // failure.
                MainViewModel.Warning("喷漆校验失败, 暂时跳过");
                return true;
            }
        }

        private bool Validate()
        {
            // A zero creation time leaves nothing to compare, so Check falls back to hashing.
            if (ctimeMs == 0)
            {
                return false;
            }

            // The texture's creation time must equal the recorded one exactly; on a mismatch Check
            // goes on to hash the file.
            if (VTFInfo.CreationTimeUtc != DateTimeOffset.FromUnixTimeMilliseconds(ctimeMs).UtcDateTime)
            {
                return false;
            }

            // A differing write time alone doesn't fail validation; Update resets it and the file
            // still counts as valid.
            if (VTFInfo.LastWriteTimeUtc != DateTimeOffset.FromUnixTimeMilliseconds(mtimeMs).UtcDateTime)
            {
                Update();
            }
            return true;
        }

        public void Update()
        {
            // Each time is applied only when positive, and only to files whose cached time differs
            // from it.
            if (ctimeMs > 0)
            {
                var ctime = DateTimeOffset.FromUnixTimeMilliseconds(ctimeMs).UtcDateTime;

                if (VTFInfo.CreationTimeUtc != ctime)
                {
                    File.SetCreationTimeUtc(VTFPath, ctime);
                }
                if (VMTInfo.CreationTimeUtc != ctime)
                {
                    File.SetCreationTimeUtc(VMTPath, ctime);
                }
            }

            if (mtimeMs > 0)
            {
                var mtime = DateTimeOffset.FromUnixTimeMilliseconds(mtimeMs).UtcDateTime;

                if (VTFInfo.LastWriteTimeUtc != mtime)
                {
                    File.SetLastWriteTimeUtc(VTFPath, mtime);
                }
                if (VMTInfo.LastWriteTimeUtc != mtime)
                {
                    File.SetLastWriteTimeUtc(VMTPath, mtime);
                }
            }
        }

        public async Task WriteVTF()
        {
            // Data is Base64 text of gzip-compressed texture bytes; it is decoded, decompressed
            // and written over any existing file at VTFPath.
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(Data)))
            using (var fileStream = File.Create(VTFPath))
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            {
                await gzipStream.CopyToAsync(fileStream);
            }
            // Info is refreshed so Check and Update see the new file.
            VTFInfo = new FileInfo(VTFPath);
        }

        public void WriteVMT()
        {
            // The material's $basetexture points at selveza/sprays/ plus the Steam64 id taken from
            // the texture's file name. The AnimatedTexture proxy advances $frame through that
            // texture's frames at 15 per second.
            var vmt = new VProperty("LightmappedGeneric", new VObject
            {
                { "$basetexture", new VValue("selveza/sprays/" + Path.GetFileNameWithoutExtension(VTFPath))},
                { "$decal", new VValue(1) },
                { "$decalscale", new VValue(0.125d) },
                { "$vertexcolor", new VValue(1) },
                { "$vertexalpha", new VValue(1) },
                { "$translucent", new VValue(1) },
                // 动图增加代码
                { "$frame", new VValue(0) },
                { "Proxies", new VObject
                {
                    { "AnimatedTexture", new VObject
                    {
                        { "animatedTextureVar", new VValue("$basetexture" ) },
                        { "animatedTextureFrameNumVar", new VValue("$frame" ) },
                        { "animatedTextureFrameRate", new VValue(15) }
                    } }
                }}
            });
            File.WriteAllText(VMTPath, VdfConvert.Serialize(vmt));
            VMTInfo = new FileInfo(VMTPath);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Spray spray))
            {
                return false;
            }

            // Two sprays are equal when their Steam64 ids match, whatever their data or
            // timestamps.
            return spray.Steam64 == Steam64;
        }
    }
}
