/*
 * Models a file or folder node in the Insurgency game tree and fills its children by scanning the
 * disk. Load replaces the child collection with the files that pass CheckFile and the subfolders
 * that pass CheckDir, each one created with this node as its parent.
 */
using HandyControl.Controls;
using HandyControl.Data;
using Selveza.Helper;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace Selveza.Model.Insurgency;

public class CFile : BaseFile
{
	/// <summary>
	/// Directory.CreateDirectory creates the folder when it is missing, so reading either path
	/// property also makes sure the folder exists.
	/// </summary>
	public override string AppPath => Directory.CreateDirectory(Service.InsurgencyService.AppPath).FullName;

	public override string GamePath => Directory.CreateDirectory(Service.InsurgencyService.GamePath).FullName;

	public CFile(string fullPath) : base(fullPath)
	{
	}

	public CFile(string fullPath, bool readDir) : base(fullPath, readDir)
	{
	}

	public CFile(string fullPath, CFile parent) : base(fullPath, parent)
	{
	}

	public CFile(string fullPath, CFile parent, bool readDir) : base(fullPath, parent, readDir)
	{
	}

	protected override void Load()
	{
		Items = new OptimizedObservableCollection<BaseFile>();
		// Folders are checked by their path relative to GamePath, with separators trimmed, so
		// GamePath plus "\maps" is checked as "maps". All children are added with one Reset
		// notification.
		Items.AddRange(Directory.EnumerateFiles(FullPath).Where(x => CheckFile(x)).Select(x => new CFile(x, this))
			.Concat(Directory.EnumerateDirectories(FullPath).Where(x => CheckDir(x.Substring(GamePath.Length).Trim(Path.DirectorySeparatorChar))).Select(x => new CFile(x, this, true))), NotifyCollectionChangedAction.Reset);
	}
}
