using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Selveza.Model
{
    /// <summary>
    /// A file or folder of a game's resources; a folder loads its children through Load.
    /// </summary>
    public abstract class BaseFile : ObservableObject
    {
        /// <summary>
        /// The folders the download mirrors serve, relative to GamePath.
        /// </summary>
        private static readonly string[] Folders = { "maps", "materials", "models", "particles", "sound" };

        private OptimizedObservableCollection<BaseFile> _Items;

        public abstract string AppPath { get; }

        public abstract string GamePath { get; }

        public string FullPath { get; }

        /// <summary>
        /// The path below AppPath, e.g. "csgo\maps\a.bsp"; the download mirrors serve it by this path.
        /// </summary>
        public string FilePath => FullPath.Substring(AppPath.Length).Trim(Path.DirectorySeparatorChar);

        public OptimizedObservableCollection<BaseFile> Items
        {
            get => _Items;
            set => SetProperty(ref _Items, value);
        }

        protected BaseFile(string fullPath) : this(fullPath, null, false)
        {
        }

        protected BaseFile(string fullPath, bool readDir) : this(fullPath, null, readDir)
        {
        }

        protected BaseFile(string fullPath, BaseFile parent) : this(fullPath, parent, false)
        {
        }

        protected BaseFile(string fullPath, BaseFile parent, bool readDir)
        {
            FullPath = fullPath;
            if (readDir)
            {
                Load();
            }
        }

        protected abstract void Load();

        /// <summary>
        /// True for a file lying in one of the served folders below GamePath.
        /// </summary>
        protected bool CheckFile(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            var gamePath = GamePath.TrimEnd(Path.DirectorySeparatorChar);
            if (!dir.StartsWith(gamePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return CheckDir(dir.Substring(gamePath.Length + 1));
        }

        /// <summary>
        /// True when the first segment of the path below GamePath is a served folder, e.g. "maps" or "materials\x".
        /// </summary>
        protected bool CheckDir(string relativeDir)
        {
            var first = relativeDir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            return Folders.Contains(first, StringComparer.OrdinalIgnoreCase);
        }
    }
}
