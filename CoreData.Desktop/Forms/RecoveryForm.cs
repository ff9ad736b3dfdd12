/*
 * Shows the contents of a local recovery store as a tree and restores a chosen stored version to a
 * path the user picks. On load, each listed file is cut to its path below the store root.
 * CreateTreePath builds one node per directory level, each shown file name gets one group node
 * under that level, and each stored file becomes a version child whose Name is its full path. A
 * double click, or the Restore context menu that a right click targets, reads the selected node's
 * Name and, when it names an existing file, asks for a target and calls the store's RecoverFile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CoreData.Desktop.Engine.Filesystem;
using FileInfo = Pri.LongPath.FileInfo;
using Path = System.IO.Path;

namespace CoreData.Desktop.Forms
{
	public partial class RecoveryForm : Form
	{
		/// <summary>
		/// Supplies the listing, the root directory, the shown file names and the recovery itself.
		/// </summary>
		private readonly ILocalRecoveryStore _localRecoveryStore;
		private readonly ImageList _smallImageList;
		private readonly ImageList _largeImageList;
		/// <summary>
		/// Adds file icons to the image lists and returns the small-list index that version nodes
		/// are given.
		/// </summary>
		private IconListManager _iconListManager;

		public RecoveryForm(ILocalRecoveryStore localRecoveryStore)
			: this()
		{
			_localRecoveryStore = localRecoveryStore;

			_smallImageList = new ImageList {ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16)};
			_largeImageList = new ImageList {ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(32, 32)};

			_iconListManager = new IconListManager(_smallImageList, _largeImageList);

			// The tree draws from the 16x16 list only; the 32x32 list is only handed to the icon
			// manager.
			tvRecovery.ImageList = _smallImageList;
			//put the first image of folder
			try
			{
				Icon folderIcon = IconReader.GetFolderIcon(IconReader.IconSize.Small, IconReader.FolderType.Open);
				_smallImageList.Images.Add(folderIcon);
			}
			catch (Exception ex) // no shell icons where there is no Windows shell: the tree shows none
			{
				log4net.LogManager.GetLogger(typeof(RecoveryForm)).Warn("Folder icon not available", ex);
			}
		}

		/// <summary>
		/// Builds only the designer controls; the store, image lists and icon manager stay null
		/// when this constructor is used alone.
		/// </summary>
		public RecoveryForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Returns the node for a relative directory path, creating missing ancestors first. Find
		/// searches every level by key, and keys are whole relative paths, so a level that already
		/// exists is reused. Example: "a\b\c" on an empty tree recurses down to "a", adds it at the
		/// top level with image 0, then adds "a\b" shown as "b" and "a\b\c" shown as "c".
		/// </summary>
		private TreeNode CreateTreePath(string dirname)
		{
			TreeNode[] root = tvRecovery.Nodes.Find(dirname, true);
			if (root.Length > 0)
			{
				return root[0];
			}
			else
			{
				string path = GetDirectoryName(dirname);
				// Stops when no separator after index 0 remains; that path becomes a top-level
				// node.
				if ((path != dirname) && (path != ""))
				{
					return CreateTreePath(path).Nodes.Add(dirname, GetFileName(dirname));
				}
				else
				{
					return tvRecovery.Nodes.Add(dirname, dirname, 0);
				}
			}
		}

		/// <summary>
		/// Only a directory separator after index 0 counts. "x" and "\x" are returned unchanged.
		/// </summary>
		private string GetFileName(string FileName)
		{
			int i = FileName.LastIndexOf(Path.DirectorySeparatorChar);
			if (i > 0)
			{
				return FileName.Substring(i + 1);
			}
			else
			{
				return FileName;
			}
		}

		/// <summary>
		/// Mirror of GetFileName: returns the text before the last separator, or the whole string
		/// when no separator follows index 0, so "a\b" gives "a" and "a" gives "a".
		/// </summary>
		private string GetDirectoryName(string FileName)
		{
			int i = FileName.LastIndexOf(Path.DirectorySeparatorChar);
			if (i > 0)
			{
				return FileName.Substring(0, i);
			}
			else
			{
				return FileName;
			}
		}

		private void RecoveryForm_Load(object sender, EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			tvRecovery.Nodes.Clear();

			var filesList = new List<string>();
			_localRecoveryStore.ListFiles(_localRecoveryStore.RootDirectory, filesList);

			foreach (var file in filesList)
			{
				// Expects each listed path to start with RootDirectory plus one separator.
				// Example: root "C:\R" and file "C:\R\docs\a.txt" give "docs\a.txt", so path is
				// "docs".
				var path = GetDirectoryName(file.Substring(_localRecoveryStore.RootDirectory.Length + 1));
				TreeNode parentNode = CreateTreePath(path);
				TreeNode fileNode = null;
				if (parentNode != null)
				{
					// The group key joins the directory with the store's shown name, so stored
					// files with the same shown name in one directory share a group node.
					var conflictPath = path + @"\" + _localRecoveryStore.GetFileName(GetFileName(file));
					if (!parentNode.Nodes.ContainsKey(conflictPath))
					{
						fileNode = parentNode.Nodes.Add(conflictPath, _localRecoveryStore.GetFileName(GetFileName(file)));
					}
					else
					{
						fileNode = parentNode.Nodes[conflictPath];
					}
					FileInfo fileInfo = new FileInfo(file);
					// Size is rounded up to whole KB: 1500 bytes gives 1500/1024 = 1.46, shown as
					// 2 KB; an empty file shows 0 KB.
					TreeNode fileVersion = fileNode.Nodes.Add(
						file,
						fileInfo.CreationTime + " - " + Math.Ceiling(fileInfo.Length/(double) 1024) + " KB",
						// here CreationTime is time of conflict creation
						_iconListManager.AddFileIcon(file));
					fileVersion.SelectedImageIndex = fileVersion.ImageIndex;
					// Name keeps the full stored path, which the double-click handler reads back
					// to find the file to recover.
					fileVersion.Name = file;
					fileVersion.ContextMenuStrip = contextMenuStripRestore;
					fileVersion.ToolTipText = "Double click to restore this version of file";

					// Each new version overwrites the group icon, so the group shows the icon of
					// the version added last.
					fileNode.ImageIndex = fileVersion.ImageIndex;
					fileNode.SelectedImageIndex = fileVersion.ImageIndex;
				}
			}
			
			Cursor.Current = Cursors.Default;
		}

		private void tvRecovery_DoubleClick(object sender, EventArgs e)
		{
			// A node is restorable only when its Name names an existing file, which is what
			// version nodes carry.
			if (tvRecovery.SelectedNode != null)
			{
				string conflict = tvRecovery.SelectedNode.Name;
				if (Pri.LongPath.File.Exists(conflict))
				{
					saveFileDialog1.Title = "Recover file";
					saveFileDialog1.FileName = _localRecoveryStore.GetFileName(GetFileName(conflict));

					if (saveFileDialog1.ShowDialog() == DialogResult.OK)
					{
						string filename = saveFileDialog1.FileName;
						// The extension comes from the stored file's own name, so typing "report"
						// for a stored "x.docx" saves to "report.docx".
						string ext = Path.GetExtension(GetFileName(conflict));
						if (!filename.EndsWith(ext))
						{
							filename += ext;
						}
						// Taken before RecoverFile runs, because afterwards the target may exist
						// whatever the outcome.
						bool existed = System.IO.File.Exists(filename);
						if (_localRecoveryStore.RecoverFile(conflict, filename))
						{
							MessageBox.Show(
								"File " + GetFileName(filename) + " has been successfully restored",
								"File restore completed",
								MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
						}
						else
						{
							// In this case recovery file is invalid (or username/passsword is incorrect).
							// A file the user already had at the target is kept.
							if (!existed)
							{
								System.IO.File.Delete(filename);
							}
							MessageBox.Show(
								"Failed to restore file " + GetFileName(filename) + ". Please check that your username/password is correct.",
								"File restore failure",
								MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
					}
				}
			}
		}

		private void btnRestore_Click(object sender, EventArgs e)
		{
			tvRecovery_DoubleClick(sender, e);
		}

		private void restoreToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The context menu is attached only to version nodes, and a right click selects the
			// node first, so this restores the clicked version.
			tvRecovery_DoubleClick(sender, e);
		}

		/// <summary>
		/// A right click opens the Restore menu of the clicked node, so that node is the one
		/// selected for the restore.
		/// </summary>
		private void tvRecovery_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				tvRecovery.SelectedNode = e.Node;
			}
		}
	}
}
