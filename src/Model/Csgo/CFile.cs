/*
 * Models a file or folder under the game directory and fills its children from disk. Load lists
 * files that pass CheckFile and subfolders whose path relative to GamePath passes CheckDir, and
 * wraps each one as a child whose parent is this node.
 */
using HandyControl.Controls;
using HandyControl.Tools.Extension;
using Selveza.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;

namespace Selveza.Model.Csgo
{
    public class CFile : BaseFile
    {
        public override string AppPath
        {
            // CreateDirectory also returns an existing folder, so reading this property makes sure
            // the folder exists.
            get => Directory.CreateDirectory(CsgoService.AppPath).FullName;
        }

        public override string GamePath
        {
            get => Directory.CreateDirectory(CsgoService.GamePath).FullName;
        }

        public CFile(string fullPath) : base(fullPath) { }
        public CFile(string fullPath, bool readDir) : base(fullPath, readDir) { }
        public CFile(string fullPath, CFile parent) : base(fullPath, parent) { }
        public CFile(string fullPath, CFile parent, bool readDir) : base(fullPath, parent, readDir) { }


        protected override void Load()
        {
            Items = new();
            // Files are placed ahead of folders in the new list.
            Items.AddRange(
                Directory.EnumerateFiles(FullPath)
                    .Where(x => CheckFile(x))
                    .Select(x => new CFile(x, this))
                .Concat(Directory.EnumerateDirectories(FullPath)
                    .Where(x => CheckDir(x.Substring(GamePath.Length).Trim(Path.DirectorySeparatorChar)))
                    .Select(x => new CFile(x, this, true)))
            , System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
        }
    }
}
