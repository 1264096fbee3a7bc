/*
 * Streams the tar entries of every file in a volume backup, one file at a time. The file list is
 * fixed at construction, in the order external files, pages, then each named table's XML document.
 * MoveNext processes the next file only after the previous file's entries are used up, and cleans
 * that file up before moving on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Obnevio.DocumentServices.ZipLib.Tar;

namespace Obnevio.DocumentServices
{
	/// <summary>
	/// Manages files in the volume backup file.
	/// </summary>
	internal class VolumeFileEnumerator : IEnumerator<ITarEntry>
	{
		private TableManager manager;
		private List<IVolumeFile> allfiles = new List<IVolumeFile>();
		private int fileIndex = -1;
		/// <summary>
		/// Entries of the current file still to be returned; the head is Current.
		/// </summary>
		private List<FileTarEntry> pendingTarEntries = new List<FileTarEntry>();

		public VolumeFileEnumerator(TableManager manager)
		{
			this.manager = manager;

			allfiles.AddRange(manager.QueryEFiles());
			allfiles.AddRange(manager.QueryPages());

			Table[] tables = manager.QueryTables();
			for (int i = 0; i < tables.Length; i++)
			{
				if (!String.IsNullOrEmpty(tables[i].GetName()))
				{
					XmlFileItem xmlItem = new XmlFileItem()
					{
						FileName = tables[i].GetName(),
						Source = tables[i].GetDocument(),
					};
					allfiles.Add(xmlItem);
				}
			}
		}

		#region IEnumerator Members

		public object Current
		{
			get
			{
				if (pendingTarEntries.Count > 0)
				{
					return pendingTarEntries[0];
				}

				return null;
			}
		}

		public bool MoveNext()
		{
			// Drops the entry returned last time; a file's remaining entries are served before the
			// next file is touched.
			if (pendingTarEntries.Count > 0)
			{
				pendingTarEntries.RemoveAt(0);
			}

			if (pendingTarEntries.Count <= 0)
			{
				while (fileIndex < allfiles.Count)
				{
					// when move to next element, clean previous file
					if (fileIndex >= 0)
					{
						IVolumeFile previousFile = allfiles[fileIndex];
						previousFile.Cleanup();
					}

					fileIndex++;
					if (fileIndex < allfiles.Count)
					{
						IVolumeFile currentFile = allfiles[fileIndex];
						try
						{
							// A failed Process only raises a warning; whatever entries the file
							// still reports are returned, and a file with none is passed over.
							currentFile.Process();
						}
						catch (Exception ex)
						{
							manager.IssueWarning(null, "There is an error when creating briefcase.", ex);
						}
						pendingTarEntries.AddRange(currentFile.GetTarEntries());
						if (pendingTarEntries.Count > 0)
						{
							return true;
						}
					}
				}
			}
			else
			{
				return true;
			}

			return false;
		}

		public void Reset()
		{
			fileIndex = -1;
		}

		ITarEntry IEnumerator<ITarEntry>.Current
		{
			get { return (ITarEntry)((IEnumerator)this).Current; }
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Cleans up every file in the list, including ones already cleaned or never processed.
		/// </summary>
		public void Dispose()
		{
			foreach (IVolumeFile file in allfiles)
			{
				file.Cleanup();
			}
		}

		#endregion
	}
}
